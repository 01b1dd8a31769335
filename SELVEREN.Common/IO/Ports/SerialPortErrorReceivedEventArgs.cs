/*
 * Event data that wraps a System.IO.Ports SerialError code so handlers receive it through an
 * EventArgs type; the constructor sets the code once and EventType reads it.
 */
using System;
using System.IO.Ports;

namespace SELVEREN.Common.IO.Ports
{
    public class SerialPortErrorReceivedEventArgs : EventArgs
    {
        #region Constructors

        public SerialPortErrorReceivedEventArgs(SerialError eventCode)
        {
            EventType = eventCode;
        }
        
        #endregion

        #region Properties

        public SerialError EventType
        {
            get { return _eventType; }
            private set { _eventType = value; }
        }

        #endregion

        #region Fields

        private SerialError _eventType;

        #endregion
    }
}
