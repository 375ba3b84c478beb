/*
 * Writes and reads length-prefixed inventory and armour arrays and single Int32 values. Writers
 * reject arrays longer than the protocol allows. Readers validate the prefix through ReadLength
 * before allocating, so a bad count throws InvalidDataException instead of building an oversized
 * array.
 */
using System;
using System.IO;

namespace Alritix;

/// <summary>Player inventory, armour, and health value codec.</summary>
public static class PlayerResourceCodec
{
    public const int MaxArmorSlots = 5;

    public static void WriteInventory(BinaryWriter writer, int[] inventory,
        int minimumLength = 361)
    {
        if (writer == null)
            throw new ArgumentNullException(nameof(writer));
        if (inventory == null)
            throw new ArgumentNullException(nameof(inventory));
        // Anything over Items.Count slots is refused before any bytes are written, so a failed call leaves
        // the writer untouched.
        if (inventory.Length > Items.Count)
        {
            throw new InvalidDataException(
                "Inventory exceeds the protocol item count.");
        }
        int length = inventory.Length;
        // Trailing empty slots are dropped, but never below minimumLength. A full inventory
        // whose last non-zero slot is at index 99 writes 361 entries. An inventory shorter than
        // minimumLength is written in full.
        while (length > minimumLength && inventory[length - 1] == 0)
            length--;
        writer.Write(length);
        for (int slot = 0; slot < length; slot++)
            writer.Write(inventory[slot]);
    }

    public static int[] ReadInventory(BinaryReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(nameof(reader));
        // The array comes back at the written length, so trimmed trailing zeros show up as a
        // shorter array.
        int length = ReadLength(reader, Items.Count, "inventory");
        int[] inventory = new int[length];
        for (int slot = 0; slot < length; slot++)
            inventory[slot] = reader.ReadInt32();
        return inventory;
    }

    public static void WriteArmor(BinaryWriter writer, ItemType[] armor)
    {
        if (writer == null)
            throw new ArgumentNullException(nameof(writer));
        // A null armour array is written as a zero-length list.
        armor ??= Array.Empty<ItemType>();
        if (armor.Length > MaxArmorSlots)
            throw new InvalidDataException("Armor exceeds the protocol slot count.");
        writer.Write(armor.Length);
        foreach (ItemType item in armor)
            writer.Write((ushort)item);
    }

    public static ItemType[] ReadArmor(BinaryReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(nameof(reader));
        int length = ReadLength(reader, MaxArmorSlots, "armor");
        ItemType[] items = new ItemType[length];
        for (int slot = 0; slot < length; slot++)
            items[slot] = (ItemType)reader.ReadUInt16();
        return items;
    }

    public static void WriteValue(BinaryWriter writer, int value)
    {
        if (writer == null)
            throw new ArgumentNullException(nameof(writer));
        writer.Write(value);
    }

    public static int ReadValue(BinaryReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(nameof(reader));
        return reader.ReadInt32();
    }

    private static int ReadLength(BinaryReader reader, int maximum, string label)
    {
        int length = reader.ReadInt32();
        // Negative counts and counts over maximum both throw, and the message includes the label
        // and the value read.
        if (length < 0 || length > maximum)
        {
            throw new InvalidDataException(
                $"Invalid {label} length: {length}.");
        }
        return length;
    }
}
