using System.Collections.Generic;
using System.Linq;

namespace AnomalyCopilot.ML.Training
{
    /// <summary>
    /// Seed data for cold-start scenarios
    /// Contains generic component transition patterns based on common practices
    /// </summary>
    public static class SeedData
    {
        /// <summary>
        /// Gets generic seed transitions for common Grasshopper patterns
        /// </summary>
        public static List<(string FromComponent, string ToComponent, double InitialScore)> GetSeedTransitions()
        {
            // Each entry is a (from, to, initial score) tuple, with scores between 0.4 and 0.9. A
            // pair may appear in both directions, for example Move to Geometry and Geometry to
            // Move.
            return new List<(string, string, double)>
            {
                // Geometry creation patterns
                ("Curve", "Divide", 0.8),
                ("Divide", "Point", 0.7),
                ("Point", "Line", 0.6),
                ("Line", "Loft", 0.7),
                ("Curve", "Loft", 0.9),
                ("Loft", "Surface", 0.8),
                ("Surface", "Divide Surface", 0.7),
                ("Surface", "Evaluate Surface", 0.6),
                ("Surface", "Area", 0.5),
                ("Divide Surface", "Point", 0.8),

                // Parameter patterns
                ("Number Slider", "Addition", 0.6),
                ("Number Slider", "Multiplication", 0.5),
                ("Addition", "Number", 0.7),
                
                // Curve operations
                ("Circle", "Curve", 0.8),
                ("Rectangle", "Curve", 0.8),
                ("Point", "Circle", 0.6),
                
                // Brep operations
                ("Brep", "Extrude", 0.7),
                ("Curve", "Extrude", 0.8),
                ("Extrude", "Brep", 0.9),
                
                // Analysis patterns
                ("Curve", "Length", 0.5),
                ("Curve", "Curvature", 0.4),
                ("Surface", "Curvature", 0.4),
                
                // Data handling
                ("Merge", "List Item", 0.5),
                ("List Item", "Point", 0.6),
                ("Flatten", "List Item", 0.6),
                
                // Transform operations
                ("Geometry", "Move", 0.6),
                ("Geometry", "Rotate", 0.5),
                ("Geometry", "Scale", 0.5),
                ("Move", "Geometry", 0.7)
            };
        }

        /// <summary>
        /// Gets the initial weight for seed suggestions
        /// </summary>
        public static double GetSeedConfidence()
        {
            // 0.3 is above the cold-start confidence threshold of 0.2 but below the normal
            // threshold of 0.4.
            return 0.3; // Reduced confidence for seed suggestions
        }

        /// <summary>
        /// Gets the decay multiplier for seed data
        /// Seed data decays faster than learned data
        /// </summary>
        public static double GetSeedDecayMultiplier()
        {
            // With a multiplier of 2.0, seed transitions lose weight at twice the rate of learned
            // ones for the same elapsed time.
            return 2.0; // Seed data ages 2x faster
        }

        /// <summary>
        /// Checks if a component is part of seed data
        /// </summary>
        public static bool IsSeedComponent(string componentType)
        {
            return GetSeedTransitions().Any(t => t.FromComponent == componentType || t.ToComponent == componentType);
        }
    }
}
