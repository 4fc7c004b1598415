namespace AllaVel.DownloadEngine
{
    /// <summary>
    /// One progress sample of a running download. Speed is the instant rate, DisplaySpeed the
    /// smoothed one; LinkSpeeds holds one rate per link when several links are counted.
    /// </summary>
    public sealed class DownloadProgress
    {
        public long Done { get; set; }
        public long Total { get; set; }
        public double Speed { get; set; }
        public double DisplaySpeed { get; set; }
        public string Phase { get; set; }
        public double[] LinkSpeeds { get; set; }
        public int LinkCount { get; set; }

        /// <summary>0–100; 0 while the total is unknown.</summary>
        public double Percent
        {
            get { return Total > 0 ? Done * 100.0 / Total : 0; }
        }
    }
}
