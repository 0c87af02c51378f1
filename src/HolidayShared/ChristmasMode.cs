namespace HolidayShared
{
    // The Christmas setting: Auto goes by the date (1 December to 6 January); On and Off always.
    internal enum ChristmasMode
    {
        /// <summary>
        /// Auto is the first member, so a default ChristmasMode is Auto.
        /// </summary>
        Auto,
        On,
        Off,
    }
}
