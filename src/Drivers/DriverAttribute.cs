/*
 * Attribute that tags a driver type with a lookup name and a display description; ToString returns
 * the description.
 */
using System;

namespace APSCommon.Drivers
{
    public class DriverAttribute : Attribute
    {

        public string EnumName { get; set; }

        public string Description { get; set; }

        public override string ToString()
        {
            return Description;
        }
    }
}
