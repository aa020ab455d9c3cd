/*
 * Holds an optional label text and optional text and background colors as an immutable value.
 * Equality compares all three values, so descriptors with a null label and no colors, including
 * default(FovDescriptor), are equal to each other.
 */
using System;
using System.Drawing;

namespace Rendario.Applications.Perseus.Views
{
    public struct FovDescriptor
    {
        public string Label { get; private set; }
        public Color? LabelTextColor { get; private set; }
        public Color? LabelBackgroundColor { get; private set; }

        /// <summary>
        /// Chaining to this() zeroes the struct first, which the compiler requires before the
        /// auto-property setters can be called.
        /// </summary>
        public FovDescriptor(string label = null, Color? labelColor = null, Color? backgroundColor = null)
            : this()
        {
            Label = label;
            LabelTextColor = labelColor;
            LabelBackgroundColor = backgroundColor;
        }

        public override bool Equals(object obj)
        {
            if (obj is FovDescriptor)
            {
                FovDescriptor other = (FovDescriptor)obj;
                // Lifted nullable comparison means a null color equals only another null color.
                if (other.Label == this.Label
                    && other.LabelTextColor == this.LabelTextColor
                    && other.LabelBackgroundColor == this.LabelBackgroundColor)
                {
                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// A struct operand can never be null, so both operators delegate directly to Equals.
        /// </summary>
        public static bool operator ==(FovDescriptor left, FovDescriptor right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(FovDescriptor left, FovDescriptor right)
        {
            return !left.Equals(right);
        }
    }
}
