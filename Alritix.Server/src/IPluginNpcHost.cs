/*
 * Describes what a host offers plugins for non-player characters: listing, looking up, spawning,
 * moving, turning, renaming, equipping and removing them, each addressed by an integer id.
 */
using Alritix.PluginApi;
using System.Collections.Generic;

namespace Alritix;

/// <summary>
/// NPC operations a host offers to plugins.
/// </summary>
internal interface IPluginNpcHost
{
	IReadOnlyCollection<PluginNpc> Npcs();
	PluginNpc? GetNpc(int npcId);
	int SpawnNpc(string name, PluginNpcType type, PluginLocation location);
	bool RemoveNpc(int npcId);
	bool MoveNpc(int npcId, PluginLocation location);
	bool SetNpcLook(int npcId, float yaw);
	bool SetNpcName(int npcId, string name);
	bool SetNpcHeldItem(int npcId, int itemId);
	bool SetNpcFace(int npcId, byte face);
}
