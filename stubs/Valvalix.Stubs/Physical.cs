// Stand-in for the physical quantities model (Valvalix.Models.Physical): plain values in one unit each.
using UnityEngine;

namespace Valvalix.Models.Physical
{
    public enum AngleUnit
    {
        Degrees
    }

    public enum LengthUnit
    {
        Meters
    }

    public readonly struct Angle
    {
        public readonly double degrees;

        public Angle(double value, AngleUnit unit)
        {
            degrees = value;
        }

        public static Angle Zero(AngleUnit unit) => new Angle(0.0, unit);
    }

    public readonly struct Length
    {
        public readonly double meters;

        public Length(double value, LengthUnit unit)
        {
            meters = value;
        }

        public static Length Zero(LengthUnit unit) => new Length(0.0, unit);
    }

    public readonly struct Length2
    {
        private readonly double m_X;
        private readonly double m_Y;

        public Length2(double x, double y, LengthUnit unit)
        {
            m_X = x;
            m_Y = y;
        }

        public static Length2 Zero(LengthUnit unit) => new Length2(0.0, 0.0, unit);

        public Vector2 AsVector2(LengthUnit unit) => new Vector2((float) m_X, (float) m_Y);
    }
}
