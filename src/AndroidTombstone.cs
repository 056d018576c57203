using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace MelneVex.Diagnostics;

// Decoder for Android protobuf tombstones. Returned frames are a bounded set
// taken from the thread whose id matches the tombstone's crash_tid.
internal static class AndroidTombstone
{
    internal static NativeCrashFrame[]? Read(Stream trace)
    {
        using var input = new MemoryStream();
        byte[] chunk = new byte[8192];
        for (int read; (read = trace.Read(chunk)) > 0;)
        {
            // The whole record is buffered with a 4 MiB cap (4L << 20 = 4,194,304 bytes); anything
            // larger yields null instead of growing memory without bound.
            if (input.Length + read > 4L << 20) return null;
            input.Write(chunk, 0, read);
        }
        // GetBuffer may be longer than the written data, so the span is cut to Length.
        var top = new Proto(input.GetBuffer().AsSpan(0, (int)input.Length));
        string arch = "arm"; string? guestArch = null; ulong crashTid = 0;
        while (top.Next(out ulong tag, out ulong num, out _))
        {
            if (tag == 1) arch = Architecture(num);
            if (tag == 6) crashTid = num; // tombstone_proto.proto: crash_tid
            if (tag == 24) guestArch = Architecture(num);
        }
        // A zero crash_tid, including the case where the field is absent, gives no thread to
        // match, so nothing is returned.
        if (crashTid == 0) return null;
        // A second pass is needed because crash_tid may appear after the thread fields; the first
        // pass only collects arch, guest arch and crash_tid.
        top = new Proto(input.GetBuffer().AsSpan(0, (int)input.Length));
        NativeCrashFrame[]? crash = null, guestCrash = null;
        while (top.Next(out ulong field, out _, out var entry))
        {
            // Threads (16) and guest threads (25) are map entries of id and Thread; never combine
            // frames across either map or across architectures.
            if (field == 16 || field == 25)
            {
                var pair = new Proto(entry);
                ulong tid = 0; ReadOnlySpan<byte> thread = default;
                while (pair.Next(out ulong f, out ulong n, out var v))
                {
                    if (f == 1) tid = n;                  // map key: the thread id
                    if (f == 2) thread = v;               // map value: the Thread
                }
                if (tid == crashTid)
                {
                    if (field == 16) crash = ReadThread(thread, arch);
                    else if (guestArch != null) guestCrash = ReadThread(thread, guestArch);
                }
            }
        }
        // Frames from the main thread list win; guest frames are used only when that list gave
        // none.
        return crash is { Length: > 0 } ? crash : guestCrash; // never blend frames from different architectures
    }

    private static NativeCrashFrame[]? ReadThread(ReadOnlySpan<byte> thread, string arch)
    {
        var frames = new List<NativeCrashFrame>();
        var th = new Proto(thread);
        // At most 48 frames are kept; later entries are not even parsed.
        while (frames.Count < 48 && th.Next(out var f, out _, out var v))
        {
            if (f != 4) continue;
            var fr = new Proto(v); ulong pc = 0; string? module = null, buildId = null, symbol = null;
            while (fr.Next(out var ff, out var n, out var bytes))
            {
                if (ff == 1) pc = n;
                else if (ff == 4) symbol = ReadLabel(bytes, 240);
                else if (ff == 6 && bytes.Length <= 4096)
                {
                    // Only the file name after the last slash is kept; with no slash, LastIndexOf
                    // gives -1 and the full value is used.
                    int slash = bytes.LastIndexOf((byte)'/');
                    module = ReadLabel(bytes[(slash + 1)..], 120);
                }
                else if (ff == 8 && bytes.Length is >= 8 and <= 128 && bytes.Length % 2 == 0)
                {
                    string id = Encoding.ASCII.GetString(bytes);
                    if (id.All(Uri.IsHexDigit)) buildId = id;
                }
            }
            frames.Add(new NativeCrashFrame("elf", arch, module ?? "unknown", buildId, pc, symbol));
        }
        return frames.Count == 0 ? null : frames.ToArray();
    }

    private static string? ReadLabel(ReadOnlySpan<byte> bytes, int limit)
    {
        // UTF-8 uses at most 4 bytes per char, so bytes beyond limit * 4 cannot decode to a label
        // within limit characters.
        if (bytes.IsEmpty || bytes.Length > limit * 4) return null;
        string s = Encoding.UTF8.GetString(bytes);
        // Cutting before a trailing high surrogate avoids leaving half of a surrogate pair, e.g.
        // limit 240 becomes 239.
        if (s.Length > limit) s = s[..(char.IsHighSurrogate(s[limit - 1]) ? limit - 1 : limit)];
        // Labels containing control characters or only whitespace are dropped as null.
        return s.Any(char.IsControl) || string.IsNullOrWhiteSpace(s) ? null : s;
    }

    // tombstone_proto.proto: Architecture. Zero and unknown numbers fall back to "arm".
    private static string Architecture(ulong code) => code switch
    {
        1 => "arm64",
        2 => "x86",
        3 => "x86_64",
        4 => "riscv64",
        _ => "arm",
    };

    private ref struct Proto
    {
        private ReadOnlySpan<byte> _remaining;
        public Proto(ReadOnlySpan<byte> bytes) => _remaining = bytes;

        // Protobuf Scanner: varint tag, wire type in the low three bits, then exactly one
        // bounded value. Only tombstone_proto.proto's integer/string/message fields used.
        internal bool Next(out ulong field, out ulong number, out ReadOnlySpan<byte> value)
        {
            field = number = 0; value = default;
            if (_remaining.IsEmpty) return false;
            ulong key = Varint();
            field = key >> 3;
            // A zero field number would never be produced by a valid encoder, so it signals
            // corrupt input rather than being skipped.
            if (field == 0) throw new InvalidDataException("Missing protobuf field number.");
            switch (key & 7)
            {
                case 0: number = Varint(); break;
                case 1: Take(8); break;
                case 2: value = Take(Varint()); break;
                case 5: Take(4); break;
                default: throw new InvalidDataException("Unsupported tombstone wire type.");
            }
            return true;
        }

        private ulong Varint()
        {
            ulong value = 0;
            for (int shift = 0; shift <= 63 && !_remaining.IsEmpty; shift += 7)
            {
                byte b = _remaining[0]; _remaining = _remaining[1..];
                // At the tenth byte shift is 63, so only bit 0 fits in a ulong; any larger byte
                // would overflow and is rejected as invalid.
                if (shift == 63 && b > 1) break;
                value |= (ulong)(b & 127) << shift;
                if (b < 128) return value;
            }
            throw new InvalidDataException("Invalid tombstone varint.");
        }

        private ReadOnlySpan<byte> Take(ulong length)
        {
            if (length > (ulong)_remaining.Length) throw new InvalidDataException("Truncated tombstone.");
            // The cast cannot truncate because length was just checked against the remaining span
            // length, which is at most int.MaxValue.
            var value = _remaining[..(int)length]; _remaining = _remaining[(int)length..];
            return value;
        }
    }
}
