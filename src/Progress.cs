/*
 * One progress snapshot: the phase label, bytes done out of the total, and the current byte rate.
 */
namespace LinnenbachLauncher
{
    public class Progress
    {
        public string Phase { get; set; }
        public long Done { get; set; }
        public long Total { get; set; }
        public double BytesPerSecond { get; set; }
    }
}
