/*
 * Checks a game client's files against fixed SHA-256 hashes and builds byte patches that move HUD
 * indicator positions for a chosen logical resolution. BuildPatches turns width and height into
 * pixel coordinates and encodes them as new instruction bytes, each paired with the bytes expected
 * at a relative address. ApplyPatches then uses caller-supplied read and write delegates. It
 * checks every patch before writing any, then writes each one and reads it back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Launcher;

internal static class HudPatcher
{
    internal const string ClientHash =
        "3FBB2AE0AB3BC8C9D744F0BFE630F4B35C0A9A5889B8CE19DE2B428BB47C88C7";
    internal const string GuiHash =
        "9E772D2B0B29D6C376F7013952F6EFEB3393DE0FB2A3AE648867149FAC7DF8AC";
    internal const int ImageBase = 0x00400000;

    /// <summary>
    /// The hash comes from Convert.ToHexString as uppercase hex, and the comparison is
    /// case-sensitive, so expectedHash must be uppercase like the constants.
    /// </summary>
    internal static bool FileMatchesHash(string path, string expectedHash)
    {
        return Convert.ToHexString(
            SHA256.HashData(File.ReadAllBytes(path))) == expectedHash;
    }

    internal static Patch[] BuildPatches(
        int width,
        int height)
    {
        if (width < 1024 || width > 7680
            || height < 720 || height > 4320)
        {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                "Unsupported logical HUD dimensions.");
        }

        // Centres the 1024-wide layout and anchors it 141 pixels above the bottom edge; at
        // 1920x1080, offsetX is 448 and bottom is 939.
        int offsetX = (width - 1024) / 2;
        int bottom = height - 141;

        // At 1920x1080 these give help at (558, 975) and text at (583, 954).
        int helpX = offsetX + 110;
        int helpY = bottom + 36;
        int textX = offsetX + 135;
        int textY = bottom + 15;

        // One opcode byte plus four operand bytes, two bytes, and six 0x90 nop fillers make 13
        // bytes, the same length as the 13 expected bytes this replaces.
        byte[] loadReplacement = EncodeOpcode(0xBE, textY)
            .Concat(new byte[] { 0x8B, 0x07 })
            .Concat(Enumerable.Repeat((byte)0x90, 6))
            .ToArray();

        return new Patch[]
        {
            CreateHelpPatch(0x0002E5EF, "6A016A206A0FFF152868520083E8698BCE506A6EE8FE1A0C00"),
            new Patch(0x000AA735, Convert.FromHexString("FF15286852008BF08B0783EE7E"), loadReplacement),
            CreatePatch(0x000AA745, 135, textX),
            CreatePatch(0x000AA7A5, 134, textX - 1),
            CreatePatch(0x000AA7DF, 135, textX),
            CreateHelpPatch(0x0002E71D, "6A016A206A0FFF152868520083E8698BCE506A6EE8D0190C00")
        };

        Patch CreateHelpPatch(
            int rva,
            string expectedHex)
        {
            byte[] expected = Convert.FromHexString(expectedHex);
            // Builds 6+5+5+4+5 = 25 bytes to match the expected length. The last five expected
            // bytes are copied unchanged at the same offset, so a relative call there keeps its
            // target.
            byte[] replacement = new byte[] { 0x6A, 0x01, 0x6A, 0x20, 0x6A, 0x0F }
                .Concat(EncodeOpcode(0x68, helpY))
                .Concat(EncodeOpcode(0x68, helpX))
                .Concat(new byte[] { 0x8B, 0xCE, 0x90, 0x90 })
                .Concat(expected.AsSpan(20, 5).ToArray())
                .ToArray();

            return new Patch(rva, expected, replacement);
        }
    }

    internal static void ApplyPatches(
        Patch[] patches,
        Func<int, int, byte[]> read,
        Action<int, byte[]> write)
    {
        foreach (Patch patch in patches)
        {
            // Validating every patch before the first write means a client that does not match is
            // left unmodified.
            if (patch.Expected.Length != patch.Replacement.Length
                || !read(patch.Rva, patch.Expected.Length).SequenceEqual(patch.Expected))
            {
                throw new InvalidOperationException(
                    "HUD indicator instruction validation failed.");
            }
        }

        foreach (Patch patch in patches)
        {
            write(patch.Rva, patch.Replacement);
            // Reading back after each write catches writes that did not take effect, but patches
            // already written stay in place.
            if (!read(patch.Rva, patch.Replacement.Length)
                .SequenceEqual(patch.Replacement))
            {
                throw new InvalidOperationException(
                    "HUD indicator write verification failed.");
            }
        }
    }

    internal static byte[] EncodeOpcode(
        byte opcode,
        int operand)
    {
        // BitConverter uses host byte order, which gives the little-endian operand x86 expects on
        // little-endian machines.
        return new byte[] { opcode }
            .Concat(BitConverter.GetBytes(operand))
            .ToArray();
    }

    internal static Patch CreatePatch(
        int rva,
        int expectedValue,
        int replacementValue)
    {
        return new Patch(
            rva,
            EncodeOpcode(0x68, expectedValue),
            EncodeOpcode(0x68, replacementValue));
    }

    internal sealed record Patch(int Rva, byte[] Expected, byte[] Replacement);
}
