// Stand-in for R2API's SoundAPI (sound banks accepted and logged; nothing is played) — not R2API's code.
using System;
using System.Collections.Generic;

namespace R2API
{
    public static partial class SoundAPI
    {
        public static partial class SoundBanks
        {
            public struct Bank { public uint id; public string name; public int size; }
            public static readonly List<Bank> Loaded = new List<Bank>();
            static uint nextId = 1;

            public static uint Add(byte[] bank) => Add(bank, null);
            static uint Add(byte[] bank, string name)
            {
                if (bank == null) throw new ArgumentNullException(nameof(bank));
                // Only a counter and a log line; R2API's Add loads the bank into the Wwise sound
                // engine.
                uint id = nextId++;
                Loaded.Add(new Bank { id = id, name = name, size = bank.Length });
                Console.Out.WriteLine($"[Sound] bank {(name ?? "#" + id)} added ({bank.Length} bytes)");
                return id;
            }
        }
    }
}
