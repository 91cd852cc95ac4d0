/*
 * Field attribute that carries a format string; it has no behaviour of its own and takes effect
 * only where code reads it.
 */
using System;
using UnityEngine;

namespace Valvalix.DeviceDashboard.UI
{
    [AttributeUsage(AttributeTargets.Field)]
    public class FormatAttribute : Attribute
    {
        public readonly string format;

        public FormatAttribute(in string format)
        {
            this.format = format;
        }
    }
}
