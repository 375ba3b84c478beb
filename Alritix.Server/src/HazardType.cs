/*
 * Lists the kinds of hazard a place in the world can carry, with None meaning no hazard at all.
 */
using Alritix.PluginApi;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;

namespace Alritix;

public enum HazardType
{
	None,
	Lava,
	Fire,
	Mobs,
	Parkour,
	Floating
}
