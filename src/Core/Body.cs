namespace Astrograph.Core
{
    /// <summary>
    /// The seven classical planets and the lunar nodes. The values are indices: tables across the
    /// systems are indexed with (int)Body in this order, so the order is fixed.
    /// </summary>
    public enum Body { Sun, Moon, Mercury, Venus, Mars, Jupiter, Saturn, Rahu, Ketu }
}
