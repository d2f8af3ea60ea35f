/*
 * Holds an activity's details line and state line as an immutable value record.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Channels;

namespace SoldaLio.Launcher.Services;

public sealed record DiscordActivity(string Details, string State);
