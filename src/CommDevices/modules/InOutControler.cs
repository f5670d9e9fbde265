/*
 * Keeps a count of parked vehicles. An entry relay raises the count and an exit relay lowers it,
 * and each change is signalled through events for an external display. SetInputRelay fetches both
 * relays from COMDeviceManager and hooks their status-change events to private handlers through
 * stored delegates. The relay handlers and the Manual methods all change the same m_RealParkCount.
 * ResetInputRelay and Dispose unhook the relays, and the count is set to zero only by
 * ManualSetClear.
 */
using System;

// 此Module 标记进出车辆数，以驱动外部显示
// 由InputRealy 输入驱动消息

namespace BIMS_HardwareDevice.CommDevices.modules
{
    public class InOutControler
    {
        /// <summary>
        /// Raised with null event args each time the count goes up, either from the entry relay or
        /// from ManualSetIn.
        /// </summary>
        public event EventHandler hEventIn;
        /// <summary>
        /// Raised with null event args each time the count goes down, including once when
        /// ManualSetClear zeroes a nonzero count.
        /// </summary>
        public event EventHandler hEventOut;
        /// <summary>
        /// Raised after SetInputRelay has swapped in a new pair of relays, so listeners can reread
        /// InputRelayIn and InputRelayOut.
        /// </summary>
        public event EventHandler hEventUpdateRelayConfig;

        public RelayModel InputRelayIn
        {
            get
            {
                return mInputRelayIn;
            }
        }

        public RelayModel InputRelayOut
        {
            get
            {
                return mInputRelayOut;
            }
        }

        RelayModel mInputRelayIn = null;
        RelayModel mInputRelayOut = null;

        /// <summary>
        /// Upper bound for m_RealParkCount; an entry arriving at the bound is dropped without
        /// raising hEventIn.
        /// </summary>
        int m_MaxParkCapacity = 1;
        public int MaxParkCapacity
        {
            get
            {
                return m_MaxParkCapacity;
            }
            set
            {
                // Only 1 to 4 are kept and anything else falls back to 1, so setting 3 stores 3
                // while setting 0 or 5 stores 1. Lowering the bound does not lower a count that is
                // already higher.
                if (value < 1 || value >= 5)
                {
                    m_MaxParkCapacity = 1;
                }
                else
                {
                    m_MaxParkCapacity = value;
                }
            }
        }

        /// <summary>
        /// Each increment first checks that the count is below MaxParkCapacity, and each decrement
        /// checks that it is above 0; it is read-only from outside.
        /// </summary>
        int m_RealParkCount = 0;
        public int RealParkCount
        {
            get
            {
                return m_RealParkCount;
            }
        }


        public bool SetInputRelay(int port_com_in, int addr_board_in, int index_relay_in,
            int port_com_out, int addr_board_out, int index_relay_out)
        {

            // Both relays are looked up as SingleRelayBoard channels. If either lookup returns
            // null, the method returns false and the relays already hooked stay in place.
            RelayModel _model_In = COMDeviceManager.GetRelay(port_com_in, addr_board_in, (int)enumHardwareBoard.SingleRelayBoard, (byte)index_relay_in);
            RelayModel _model_Out = COMDeviceManager.GetRelay(port_com_out, addr_board_out, (int)enumHardwareBoard.SingleRelayBoard, (byte)index_relay_out);

            if (null == _model_In || null == _model_Out)
            {
                return false;
            }
            else
            {
                // The old relays are unhooked before being replaced so they stop driving the
                // counter. The removal works because the same stored delegate instances were added
                // earlier.
                if (null != mInputRelayIn)
                {
                    mInputRelayIn.hEventStatusChange -= mProxyCall_InputRelayInStatusChange;
                }
                if (null != mInputRelayOut)
                {
                    mInputRelayOut.hEventStatusChange -= mProxyCall_InputRelayOutStatusChange;
                }

                mInputRelayIn = _model_In;
                mInputRelayOut = _model_Out;

                mInputRelayIn.hEventStatusChange += mProxyCall_InputRelayInStatusChange;
                mInputRelayOut.hEventStatusChange += mProxyCall_InputRelayOutStatusChange;

                if (null != hEventUpdateRelayConfig)
                {
                    hEventUpdateRelayConfig(this, null);
                }
                return true;
            }
        }

        /// <summary>
        /// Unhooks and forgets both relays but leaves the count and MaxParkCapacity unchanged.
        /// </summary>
        public void ResetInputRelay()
        {
            if (null != mInputRelayIn)
            {
                mInputRelayIn.hEventStatusChange -= mProxyCall_InputRelayInStatusChange;
                mInputRelayIn = null;
            }
            if (null != mInputRelayOut)
            {
                mInputRelayOut.hEventStatusChange -= mProxyCall_InputRelayOutStatusChange;
                mInputRelayOut = null;
            }
        }

        /// <summary>
        /// Delegates made once in the constructor and reused for every += and -=, so a later -=
        /// removes exactly the handler that was added.
        /// </summary>
        EventHandler mProxyCall_InputRelayInStatusChange = null;
        EventHandler mProxyCall_InputRelayOutStatusChange = null;

        public InOutControler()
        {
            mProxyCall_InputRelayInStatusChange = new EventHandler(onInputRealyInStatusChange);
            mProxyCall_InputRelayOutStatusChange = new EventHandler(onInputRealyOutStatusChange);
        }

        /// <summary>
        /// The finalizer runs the same unhooking as Dispose.
        /// </summary>
        ~InOutControler()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (null != mInputRelayIn)
            {
                mInputRelayIn.hEventStatusChange -= mProxyCall_InputRelayInStatusChange;
                mInputRelayIn = null;
            }
            mProxyCall_InputRelayInStatusChange = null;

            if (null != mInputRelayOut)
            {
                mInputRelayOut.hEventStatusChange -= mProxyCall_InputRelayOutStatusChange;
                mInputRelayOut = null;
            }
            mProxyCall_InputRelayOutStatusChange = null;


            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Counts an entry when the entry relay reports status 0 with _bStatusReverse false, or
        /// status 1 with it true; the other two combinations and status 255 change nothing.
        /// Example: a non-reversed relay reports 0 while the count is 2 of capacity 4, so the count
        /// becomes 3 and hEventIn fires.
        /// </summary>
        void onInputRealyInStatusChange(object _sender, EventArgs _args)
        {
            switch (mInputRelayIn._btStatus)
            {
                case 0://off
                    if (!mInputRelayIn._bStatusReverse)
                    {
                        if (m_RealParkCount < m_MaxParkCapacity)
                        {
                            m_RealParkCount++;
                            if (null != hEventIn)
                            {
                                hEventIn(this, null);
                            }
                        }
                    }
                    break;

                case 1://on
                    if (mInputRelayIn._bStatusReverse)
                    {
                        if (m_RealParkCount < m_MaxParkCapacity)
                        {
                            m_RealParkCount++;
                            if (null != hEventIn)
                            {
                                hEventIn(this, null);
                            }
                        }
                    }
                    break;

                case 255:
                    //error
                    break;
            }
        }

        /// <summary>
        /// Works like the entry handler but with the opposite mapping: a non-reversed exit relay
        /// counts on status 1 and a reversed one on status 0. The count only falls while it is
        /// above 0.
        /// </summary>
        void onInputRealyOutStatusChange(object _sender, EventArgs _args)
        {
            switch (mInputRelayOut._btStatus)
            {
                case 0://off
                    if (mInputRelayOut._bStatusReverse)
                    {
                        if (m_RealParkCount > 0)
                        {
                            m_RealParkCount--;
                            if (null != hEventOut)
                            {
                                hEventOut(this, null);
                            }
                        }

                    }
                    break;

                case 1://on
                    if (!mInputRelayOut._bStatusReverse)
                    {
                        if (m_RealParkCount > 0)
                        {
                            m_RealParkCount--;
                            if (null != hEventOut)
                            {
                                hEventOut(this, null);
                            }
                        }

                    }
                    break;

                case 255:
                    //error
                    break;
            }
        }


        /// <summary>
        /// Applies the same bounded increment as the entry relay path.
        /// </summary>
        public void ManualSetIn()
        {
            if (m_RealParkCount < m_MaxParkCapacity)
            {
                m_RealParkCount++;
                if (null != hEventIn)
                {
                    hEventIn(this, null);
                }
            }
        }

        public void ManualSetOut()
        {
            if (m_RealParkCount > 0)
            {
                m_RealParkCount--;
                if (null != hEventOut)
                {
                    hEventOut(this, null);
                }
            }			
        }

        /// <summary>
        /// Raises hEventOut once for the whole reset, and not at all when the count is already 0.
        /// </summary>
        public void ManualSetClear()
        {
			if (m_RealParkCount > 0)
			{
				m_RealParkCount = 0;
				if (null != hEventOut)
				{
					hEventOut(this, null);
				}
			}
        }
    }
}
