using System.Collections.Generic;

namespace GarreRo
{
    /// <summary>An optimization profile: its tweaks, and what Gaming Mode does while a game runs.</summary>
    public class Profile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool BuiltIn { get; set; }
        public bool StopServices { get; set; }
        public bool PerfPlanDuringGame { get; set; }
        public List<string> Tweaks { get; set; } = new List<string>();
    }
}
