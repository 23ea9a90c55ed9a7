/*
 * Collects log lines for binding: assigning LogStr appends a line and raises a change, while
 * reading it returns all lines joined by "\n".
 */
using System.Collections.Generic;

namespace ManageLegion.Source.Classes
{
    public class PackReporter: ChangeablePropertyContainer
    {
        public string LogStr { 
            get
            {
                return string.Join("\n", m_Log);
            }
            set
            {
                // Null assignments are ignored and raise no notification.
                if (value != null)
                {
                    m_Log.Add(value);
                    NotifyPropertyChanged();
                }
            }
        }

        List<string> m_Log = new List<string>();
    }
}
