/*
 * Tracks a heartbeat: InitMax sets both limits and starts the clock, UpdateHeat restamps it and
 * clears Lostcount, and each CheckHeat made more than maxLostTime seconds after the stamp adds one
 * to Lostcount. This class never compares Lostcount with MaxLostcount.
 */
using System;

namespace Reader.Helper
{
    /// <summary>
    /// Heartbeat count: counts the checks that found no heartbeat within the last maxlosttime seconds.
    /// </summary>
    public class HeartBeat
    {
        private double maxLostTime;
        private DateTime lastHeat;
        public int Lostcount { get; private set; }
        public int MaxLostcount { get; private set; }

        public T InitMax<T>(double maxlosttime, int maxlost) where T : HeartBeat
        {
            maxLostTime = maxlosttime;
            MaxLostcount = maxlost;
            lastHeat = DateTime.Now;
            return (T)this;
        }

        public void UpdateHeat()
        {
            lastHeat = DateTime.Now;
            Lostcount = 0;
        }

        public void CheckHeat()
        {
            if (DateTime.Now.Subtract(lastHeat).TotalSeconds > maxLostTime)
            {
                Lostcount++;
            }
        }
    }
}
