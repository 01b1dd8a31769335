/*
 * Event data for a serial pin change: it holds the SerialPinChange code and, optionally, the Cd,
 * Cts and Dsr holding flags captured at that moment.
 */
using System;
using System.IO.Ports;

namespace SELVEREN.Common.IO.Ports
{
    public class SerialPortPinChangedEventArgs : EventArgs
    {
        #region Constructors

        public SerialPortPinChangedEventArgs(SerialPinChange eventCode)
        {
            EventType = eventCode;
        }
        
        /// <summary>
        /// Use this overload to record the three flags. They are assigned only here, so after the
        /// one-argument constructor all three properties stay null, which lets handlers tell an
        /// uncaptured flag from false.
        /// </summary>
        public SerialPortPinChangedEventArgs(SerialPinChange eventCode, bool cdHolding, bool ctsHolding, bool dsrHolding)
            : this(eventCode)
        {
            _cdHolding = cdHolding;
            _ctsHolding = ctsHolding;
            _dsrHolding = dsrHolding;
        }

        #endregion

        #region Properties

        public SerialPinChange EventType
        {
            get { return _eventType; }
            private set { _eventType = value; }
        }

        public bool? CdHolding
        {
            get { return _cdHolding; }
        }

        public bool? CtsHolding
        {
            get { return _ctsHolding; }
        }

        public bool ? DsrHolding
        {
            get { return _dsrHolding; }
        }

        #endregion

        #region Fields

        private SerialPinChange _eventType;
        private readonly bool? _cdHolding;
        private readonly bool? _ctsHolding;
        private readonly bool? _dsrHolding;

        #endregion
    }
}
