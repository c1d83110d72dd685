using System;
using System.IO;
using System.Linq;

namespace Agent.Common
{
    /// <summary>
    /// An image the simulators hand out. The catalogue is read from a folder holding one subfolder per
    /// category; a file name is split at '_' into a label, an optional tooth list ("11-12-13") and an
    /// optional gender ("Male" or "Female"), e.g. DigitalSensor/bitewing_14-15-16.png.
    /// </summary>
    public class SimulationImage
    {
        public static SimulationImage[] SimulationImages { get; private set; } = new SimulationImage[0];

        public string ImagePath { get; private set; }
        private string Category { get; set; }
        public string Gender { get; private set; }
        public int[] ToothNumbers { get; private set; }

        public static void InitializeSimulationImages(string directory)
        {
            if (!Directory.Exists(directory))
            {
                MessageBroker.Logger.LogWarning("Simulation images folder does not exist at: " + directory);
                return;
            }

            SimulationImages = Directory.GetDirectories(directory)
                .SelectMany(categoryDirectory => Directory.GetFiles(categoryDirectory).Select(file => FromFile(Path.GetFileName(categoryDirectory), file)))
                .OrderBy(image => image.ImagePath, StringComparer.Ordinal)
                .ToArray();
        }

        public static SimulationImage[] NarrowCandidatesByCategory(SimulationImage[] candidates, string category)
        {
            return candidates.Where(image => image.Category == category).ToArray();
        }

        /// <summary>
        /// Keeps the images that show the most of the requested teeth.
        /// </summary>
        public static SimulationImage[] NarrowCandidatesByTeeth(SimulationImage[] candidates, int[] toothNumbers)
        {
            var overlaps = candidates.Select(image => image.ToothNumbers.Intersect(toothNumbers).Count()).ToArray();
            var bestOverlap = overlaps.DefaultIfEmpty(0).Max();
            return bestOverlap == 0 ? new SimulationImage[0] : candidates.Where((image, index) => overlaps[index] == bestOverlap).ToArray();
        }

        private static SimulationImage FromFile(string category, string path)
        {
            var parts = Path.GetFileNameWithoutExtension(path).Split('_');
            var teeth = parts.Skip(1).FirstOrDefault(part => part.Length > 0 && part.All(c => char.IsDigit(c) || c == '-'));
            return new SimulationImage
            {
                ImagePath = path,
                Category = category,
                Gender = parts.Skip(1).FirstOrDefault(part => part == "Male" || part == "Female"),
                ToothNumbers = teeth == null ? new int[0] : teeth.Split('-', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray()
            };
        }
    }
}
