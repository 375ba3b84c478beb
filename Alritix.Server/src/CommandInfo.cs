/*
 * Holds one command's four strings in readonly fields that the constructor sets once, with no
 * checks on their values.
 */
namespace Alritix;

/// <summary>
/// One command, described as the server itself registers it: its name, permission
/// node, usage and description.
/// </summary>
public class CommandInfo
{
    public readonly string Name;
    public readonly string Node;
    public readonly string Usage;
    public readonly string Desc;

    public CommandInfo(string name, string node, string usage, string desc)
    {
        Name = name;
        Node = node;
        Usage = usage;
        Desc = desc;
    }
}
