/*
 * Publishes a stopwatch's elapsed time as a bindable ElapsedTimeSpan. A DispatcherTimer refreshes
 * it once per second, and its Tick runs on the dispatcher thread that created the timer. Start and
 * Stop drive both clocks together, and the property raises PropertyChanged only when its value
 * differs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace ManageLegion.Source.Classes
{
    public class Timer : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private TimeSpan m_timeSpan;
        public TimeSpan ElapsedTimeSpan
        {
            get
            {
                return m_timeSpan;
            }
            set
            {
                if (value != m_timeSpan)
                {
                    m_timeSpan = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private DispatcherTimer timer;
        private Stopwatch stopWatch;

        public Timer()
        {
            timer = new DispatcherTimer();
            // The arguments are days, hours, minutes, seconds and milliseconds, giving a
            // one-second interval, so while running the shown value can trail the stopwatch by up
            // to a second.
            timer.Interval = new TimeSpan(0, 0, 0, 1, 0);
            timer.Tick += new EventHandler(OnTick);

            stopWatch = new Stopwatch();
        }

        /// <summary>
        /// Stopwatch.Start resumes without resetting, so calling Start after Stop continues from
        /// the previous total.
        /// </summary>
        public void Start()
        {
            stopWatch.Start();
            timer.Start();
        }

        public void Stop()
        {
            timer.Stop();
            stopWatch.Stop();

            // After stopping, the displayed value is the whole elapsed time, including the part
            // since the last tick.
            ElapsedTimeSpan = stopWatch.Elapsed;
        }

        private void OnTick(object sender, EventArgs e)
        {
            ElapsedTimeSpan = stopWatch.Elapsed;
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
