using System;
using System.Collections.Generic;

namespace Diamond_Hologram_MD3DM
{
    /// <summary>
    /// The mean of the last windowSize values given, or of all of them while fewer have come.
    /// </summary>
    class MovingAverageCalculator
    {
        private int windowSize;
        private Queue<float> values = new Queue<float>();
        private float sum;

        public MovingAverageCalculator(int windowSize)
        {
            this.windowSize = windowSize;
        }

        public float NextValue(float value)
        {
            values.Enqueue(value);
            sum += value;
            if (values.Count > windowSize)
                sum -= values.Dequeue();
            return sum / values.Count;
        }
    }
}
