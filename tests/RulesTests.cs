/*
 * Tests check the preset and random sprite layouts, a three-value moving average, and that frames
 * which start but never stop still count toward average frames per second. Each test builds its
 * own objects, so the tests share no state.
 */
using System;
using System.Threading;
using Xunit;

namespace Diamond_Hologram_MD3DM.Tests
{
    /// <summary>
    /// The rules that the jobs rest on.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void SpriteLocationsArePresetOrRandomWithinTheBox()
        {
            AppSettings settings = new AppSettings();
            settings.SetSpriteLocations(6f, 0.8f);
            Assert.Equal(12, settings.Positions.Length);
            for (int i = 0; i < 12; i++)
                Assert.Equal(0.55f - 0.05f * i, settings.Positions[i].Z, 3);

            settings.UseRandomSprites = true;
            settings.RandomSpriteCount = 8;
            settings.SetSpriteLocations(6f, 0.8f);
            Assert.Equal(8, settings.Positions.Length);
            for (int i = 0; i < 8; i++)
            {
                // Random layouts spread depth from 1.25 down in steps of 0.1875, so the eighth
                // sprite lands at 1.25 - 1.3125 = -0.0625.
                Assert.Equal(1.25f - 0.1875f * i, settings.Positions[i].Z, 3);
                // Only X is scaled by the 0.8 argument; Y keeps the plain 0.28 box.
                Assert.InRange(settings.Positions[i].X, -0.28f * 0.8f, 0.28f * 0.8f);
                Assert.InRange(settings.Positions[i].Y, -0.28f, 0.28f);
            }
        }

        [Fact]
        public void MovingAverageIsTheMeanOfTheLastWindowOfValues()
        {
            MovingAverageCalculator average = new MovingAverageCalculator(3);
            Assert.Equal(3f, average.NextValue(3f));
            // Until the window fills, the mean covers only the values seen so far: (3 + 6) / 2 =
            // 4.5.
            Assert.Equal(4.5f, average.NextValue(6f));
            Assert.Equal(6f, average.NextValue(9f));
            // The window of three has dropped 3, giving (6 + 9 + 12) / 3 = 9.
            Assert.Equal(9f, average.NextValue(12f));
        }

        [Fact]
        public void AverageFpsCountsFramesThatReturnEarly()
        {
            DateTime start = DateTime.Now;
            FpsTimerTool timer = new FpsTimerTool(null);
            timer.StartFrame();
            timer.StartFrame();
            timer.StartFrame();
            Thread.Sleep(200);
            timer.StopFrame();
            double seconds = (DateTime.Now - start).TotalSeconds;

            // The bounds bracket three frames over the measured span. That span includes the 200
            // ms sleep, so the upper bound is 3 / 0.2 = 15.
            Assert.InRange(timer.AverageFps, 3 / seconds, 3 / 0.2);
        }
    }
}
