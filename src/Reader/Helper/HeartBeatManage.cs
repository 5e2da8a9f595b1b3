/*
 * Drives a heartbeat with two System.Timers timers: one calls SendHearEvent on each tick, and the
 * other calls CheckHeartBeat, which raises ConnectLostEvent once the HeartBeat lost count reaches
 * its maximum. The caller sets it up in order: InitHearBeat and InitTimerEvent first, then
 * StartTimer. UpdateOneHeat is called whenever a beat arrives. Timer ticks run on pool threads, so
 * sending, checking and updating each take mlock and never run at the same time.
 */
using System;

namespace Reader.Helper
{
    /// <summary>
    /// 管理计时器时间，发送心跳事件和检查心跳事件，和丢失连接事件。
    /// </summary>
    public class HeartBeatManage<T> : IDisposable where T : HeartBeat, new()
    {
        private readonly object mlock=new object();
        public System.Timers.Timer Checktimer;
        public System.Timers.Timer Sendtimer;
        public event Action SendHearEvent;
        public event Action ConnectLostEvent;
        public T HeartBeat { get; set; }
        /// <summary>
        /// 初始监测事件，如果重启连接、基础数据的更新操作，可在此处开放出来
        /// </summary>
        public virtual HeartBeatManage<T> InitTimerEvent(Action sendHearEvent = null, Action connectLostEvent = null, double Checkinterval = 1000, double Sendinterval = 1000)
        {
            Checktimer = new System.Timers.Timer(Checkinterval);
            Sendtimer = new System.Timers.Timer(Sendinterval);
            SendHearEvent = sendHearEvent;
            ConnectLostEvent = connectLostEvent;
            if(sendHearEvent != null)
            {
                Sendtimer.Elapsed += (v, f) =>
                {
                    lock (mlock)
                    {
                        SendHeartBeat();
                    }
                };
            }

            if (connectLostEvent!=null)
            {
                Checktimer.Elapsed += (v, f) =>
                {
                    CheckHeartBeat();
                };
            }
            return this;
        }

        public virtual HeartBeatManage<T> StartTimer()
        {
            Checktimer.Start();
            Sendtimer.Start();
            return this;
        }

        public virtual HeartBeatManage<T> StopTimer()
        {
            Checktimer.Stop();
            Sendtimer.Stop();
            return this;
        }
        public virtual void SendHeartBeat()
        {
            lock (mlock)
            {
                SendHearEvent?.Invoke();
            }
        }

        public virtual void CheckHeartBeat()
        {
            lock (mlock)
            {
                // A count at or above the maximum raises ConnectLostEvent on every check tick
                // while it stays there, not only once.
                HeartBeat.CheckHeat();
                if (HeartBeat.Lostcount >= HeartBeat.MaxLostcount)
                {
                    ConnectLostEvent();
                }
            }
        }

        public HeartBeatManage<T> InitHearBeat(double maxlosttime = 2, int maxlost = 3)
        {
            // InitMax receives maxlosttime and maxlost (defaults 2 and 3). HeartBeat must be set
            // this way before the first check tick reads it.
            HeartBeat = new T().InitMax<T>(maxlosttime, maxlost);
            return this;

        }

        public void UpdateOneHeat()
        {
            lock (mlock)
            {
                HeartBeat.UpdateHeat();

            }
        }

        public void Dispose()
        {
            Checktimer.Dispose();
            Sendtimer.Dispose();
        }
    }
}
