using AnomalyCopilot.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AnomalyCopilot.Core.Utilities
{
    /// <summary>
    /// Utility for generating context signatures (hashes) to identify similar contexts.
    /// Used for Q-table indexing and context similarity matching.
    /// </summary>
    public static class ComponentSignature
    {
        /// <summary>
        /// Generates a hash signature from a component context.
        /// This signature is used to index the Q-table and find similar contexts.
        /// </summary>
        public static string GenerateSignature(ComponentContext context)
        {
            // The signature covers the type names and categories in window order, the fulfilment
            // flag and the focus component's output types, so the same types added in a different
            // order give a different signature.
            var components = new[]
            {
                string.Join("|", context.RecentComponents.Select(c => c.TypeName)),
                string.Join("|", context.RecentComponents.Select(c => c.Category)),
                context.HasUnfulfilledInputs ? "unfulfilled" : "fulfilled",
                context.FocusComponent != null ? string.Join(",", context.FocusComponent.OutputTypes) : "no_focus"
            };

            // "::" separates the four parts and "|" or "," separates items within a part; a type
            // name containing one of these could make two different contexts join to the same
            // string.
            var combined = string.Join("::", components);

            using (var sha256 = SHA256.Create())
            {
                // The SHA-256 digest is 32 bytes, so the Base64 result is always 44 characters
                // regardless of how long the history is.
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Generates a short signature (first 16 chars of hash) for display purposes.
        /// </summary>
        public static string GenerateShortSignature(ComponentContext context)
        {
            var full = GenerateSignature(context);
            // A full signature is always 44 characters, so this branch always takes the first 16;
            // two contexts can share a short signature even when their full ones differ.
            return full.Length > 16 ? full.Substring(0, 16) : full;
        }

        /// <summary>
        /// Generates a human-readable context description.
        /// </summary>
        public static string GetContextDescription(ComponentContext context)
        {
            // An empty window returns a fixed marker and skips the needs-inputs suffix, even if
            // the flag is set.
            if (context.RecentComponents.Count == 0)
                return "[Empty context]";

            var componentList = string.Join(" → ", context.RecentComponents.Select(c => c.NickName));
            var status = context.HasUnfulfilledInputs ? " [needs inputs]" : "";
            return componentList + status;
        }

        /// <summary>
        /// Checks if two contexts are similar based on signature matching.
        /// </summary>
        public static double CalculateSimilarity(ComponentContext context1, ComponentContext context2)
        {
            var sig1 = GenerateSignature(context1);
            var sig2 = GenerateSignature(context2);

            // Equal signatures score 1.0 without comparing sets, which also covers identical order
            // and focus outputs.
            if (sig1 == sig2)
                return 1.0; // Exact match

            // Simple Jaccard-like similarity on component types
            var types1 = new HashSet<string>(context1.RecentComponents.Select(c => c.TypeName));
            // Sets drop duplicates and order, so [A, A, B] against [B, A] scores 1.0 here even
            // though the signatures differ.
            var types2 = new HashSet<string>(context2.RecentComponents.Select(c => c.TypeName));

            // Two empty windows with different focus or flags still count as fully similar;
            // without this check the score would be 0/0.
            if (types1.Count == 0 && types2.Count == 0)
                return 1.0;

            var intersection = types1.Intersect(types2).Count();
            var union = types1.Union(types2).Count();

            // Example: {A, B} against {B, C} gives 1 shared over 3 total, about 0.33.
            return union > 0 ? (double)intersection / union : 0.0;
        }
    }
}
