using System;
using System.Collections;
using System.Collections.Generic;
using APSCommon.Utils;

namespace StateSignalMapping
{
    /// <summary>
    /// The states of one platform, each with the signal pattern that shows it and the mask of the
    /// signals that pattern covers. For each state type the first entry that matches wins.
    /// </summary>
    public class PlatformSignalMapping
    {
        private readonly List<Entry> _entries = new List<Entry>();

        private class Entry
        {
            public string StateType;
            public string StateName;
            public BitArray Pattern;
            public BitArrayMaskComparison Comparison;
        }

        internal void Add(string stateType, string stateName, BitArray pattern, BitArray mask)
        {
            _entries.Add(new Entry
            {
                StateType = stateType,
                StateName = stateName,
                Pattern = pattern,
                Comparison = new BitArrayMaskComparison(mask)
            });
        }

        /// <summary>
        /// Throws ArgumentException when no entry of the state type matches the signals.
        /// </summary>
        public T GetState<T>(BitArray signalArray)
        {
            T state;
            if (!TryGetState(signalArray, out state))
            {
                throw new ArgumentException("No " + typeof(T).Name + " is mapped for these platform signals.", "signalArray");
            }
            return state;
        }

        public bool TryGetState<T>(BitArray signalArray, out T state)
        {
            foreach (var entry in _entries)
            {
                if (entry.StateType == typeof(T).Name && entry.Comparison.Equals(entry.Pattern, signalArray))
                {
                    state = (T)Enum.Parse(typeof(T), entry.StateName);
                    return true;
                }
            }
            state = default(T);
            return false;
        }
    }
}
