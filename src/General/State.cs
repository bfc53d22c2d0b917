/*
 * Pairs a value of type T with the time it was recorded; RegisterStateChangeEvent returns one.
 */
using System;

namespace APSCommon.General
{
    public class State<T>
    {
        public State()
        {
        }

        public T Value;
        public DateTime TimeStamp;
    }
}
