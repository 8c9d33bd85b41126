/*
 * Checks the core context, signature and time-decay utilities on small hand-made inputs. The
 * helpers build components whose nickname is their type name, and contexts whose focus is the last
 * type given, so each assertion can be traced by hand.
 */
using AnomalyCopilot.Core.Models;
using AnomalyCopilot.Core.Services;
using AnomalyCopilot.Core.Utilities;
using System;
using System.Linq;
using Xunit;

namespace AnomalyCopilot.Tests
{
    public class CoreTests
    {
        internal static ComponentInfo Info(string type, string category = "Curve", bool unfulfilled = false)
        {
            return new ComponentInfo { TypeName = type, NickName = type, Category = category, HasUnfulfilledInputs = unfulfilled };
        }

        internal static ComponentContext Context(params string[] types)
        {
            var context = new ComponentContext();
            context.RecentComponents.AddRange(types.Select(t => Info(t)));
            // The focus is null when no types are given.
            context.FocusComponent = context.RecentComponents.LastOrDefault();
            return context;
        }

        [Fact]
        public void ContextAnalyzerKeepsAWindowOfThreeAndLeavesTheCallersContext()
        {
            var analyzer = new ContextAnalyzer();
            var context = Context("A", "B", "C");
            context.RecentComponents[1].InputTypes.Add("Curve");

            var updated = analyzer.UpdateContextWithNewComponent(context, Info("D", unfulfilled: true));
            // The updated copy's lists are cleared so that the later asserts on the caller's
            // context prove the update shares no list with it.
            updated.RecentComponents.ForEach(c => c.InputTypes.Clear());

            Assert.Equal(new[] { "B", "C", "D" }, updated.RecentComponents.Select(c => c.TypeName));
            Assert.Equal("D", updated.FocusComponent.TypeName);
            Assert.True(updated.HasUnfulfilledInputs);
            Assert.Equal(new[] { "A", "B", "C" }, context.RecentComponents.Select(c => c.TypeName));
            Assert.Equal(new[] { "Curve" }, context.RecentComponents[1].InputTypes);
        }

        [Fact]
        public void SignatureFollowsOrderAndSimilarityIsJaccardOnTypes()
        {
            var ab = Context("A", "B");
            var signature = ComponentSignature.GenerateSignature(ab);

            Assert.Equal(44, signature.Length);
            Assert.Equal(signature, ComponentSignature.GenerateSignature(Context("A", "B")));
            Assert.NotEqual(signature, ComponentSignature.GenerateSignature(Context("B", "A")));
            Assert.Equal(signature.Substring(0, 16), ComponentSignature.GenerateShortSignature(ab));
            // Order is ignored: {A, B} against {B, A} is 1. For {A, B} against {B, C}, one shared
            // type over three in the union gives 1/3.
            Assert.Equal(1.0, ComponentSignature.CalculateSimilarity(ab, Context("B", "A")));
            Assert.Equal(1.0 / 3, ComponentSignature.CalculateSimilarity(ab, Context("B", "C")), 6);
            // Two empty contexts count as identical even when their unfulfilled flags differ.
            Assert.Equal(1.0, ComponentSignature.CalculateSimilarity(new ComponentContext(), new ComponentContext { HasUnfulfilledInputs = true }));
            Assert.Equal("A → B", ComponentSignature.GetContextDescription(ab));
            Assert.Equal("[Empty context]", ComponentSignature.GetContextDescription(new ComponentContext { HasUnfulfilledInputs = true }));
        }

        [Fact]
        public void TimeDecayHalvesEveryFourteenDaysAndHoldsFutureTimes()
        {
            var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // Fourteen days is one half-life, so 10 becomes 5.
            Assert.Equal(5.0, TimeDecay.ApplyDecay(10, now.AddDays(-14), now), 3);
            Assert.Equal(1.0, TimeDecay.CalculateDecayFactor(now.AddDays(3), now));
            // After 90 days the factor is 0.5^(90/14) ≈ 0.0116, still above 0.01; after 95 days it
            // is ≈ 0.0091, below it.
            Assert.False(TimeDecay.HasDecayedBelowThreshold(now.AddDays(-90), 0.01, now));
            Assert.True(TimeDecay.HasDecayedBelowThreshold(now.AddDays(-95), 0.01, now));
            // A time 7 days ahead counts as -0.5 half-lives, while its decay factor is held at 1,
            // as the earlier assert shows.
            Assert.Equal(-0.5, TimeDecay.GetAgeInHalfLives(now.AddDays(7), now), 6);
        }
    }
}
