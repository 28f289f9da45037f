/*
 * Drives a USB4 device through the USB4Wrapper library to time reads of its FIFO buffer, reporting
 * results through change-notified properties. Initialize must run first, because it creates the
 * wrapper that DeviceCount and Go depend on. Go configures the four channels and starts
 * acquisition, then calls ReadAndDisplayDataFromFIFOBuffer. That method times one bulk read into
 * preallocated arrays, derives Speed and AverageSpeed, writes Status and clears IsTestRunning. Go
 * blocks for the whole test, and PropertyChanged is raised on whichever thread sets a property,
 * which is a worker thread when the view model runs Go.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace USB4SpeedTest
{
    public class USB4Reader:INotifyPropertyChanged
    {
        public USB4Reader()
        {

        }

        public int Initialize()
        {
            // Each call makes a new wrapper, replacing any earlier one.
            mUSB4 = new USB4Wrapper.USB4();

            if (mUSB4.Initialize())
            {
                Status = string.Format("USB4 devices found: {0}", DeviceCount);
            }
            else
            {
                Status = "No USB4 device found.";
            }

            return DeviceCount;
        }

        public int DeviceCount
        {
            get
            {
                // Throws before Initialize while mUSB4 is null; a changed count from the wrapper
                // is stored through the setter so PropertyChanged is raised.
                if (mDeviceCount != mUSB4.DeviceCount())
                    DeviceCount = mUSB4.DeviceCount();
                return mDeviceCount;
            }
            set
            {
                if (mDeviceCount != value)
                {
                    mDeviceCount = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public short DeviceNo
        {
            get
            {
                return mDeviceNo;
            }
            set
            {
                if (mDeviceNo != value)
                {
                    mDeviceNo = value;
                    // Forwarded to the wrapper only when the number changes and a wrapper exists.
                    if (mUSB4 != null) mUSB4.DeviceNo = mDeviceNo;
                    NotifyPropertyChanged();
                }
            }
        }

        public void Shutdown()
        {
            // The null-conditional call makes this do nothing before Initialize.
            mUSB4?.Shutdown();
        }

        public bool IsTestRunning
        {
            get { return mIsTestRunning; }
            set
            {
                if (mIsTestRunning != value)
                {
                    mIsTestRunning = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public void Go()
        {
            // The field stopwatch spans the whole test, configuration included; it is never
            // stopped and is read for the elapsed time in the final Status.
            stopwatch.Restart();
            // Set before any device call, so the view model's IsOKToGo and IsOKToScan turn false
            // first.
            IsTestRunning = true;
            Speed = 0;
            
            byte[] yModeArray = { 6, 6, 6, 6, 6, 6, 6, 6 };
            byte yModeCount = 0;
            byte[] ySKIDArray = { 6, 6, 6, 6, 6, 6, 6, 6 };
            byte ySKIDCount = 0;
            byte[] yAddressArray = new byte[4] { 0, 0, 0, 0 };
            ushort[] uiTimeIntervalArray = new ushort[4] { 0, 0, 0, 0 };
            byte[] yADC0_RangeArray = new byte[4] { 0, 0, 0, 0 };
            uint[] uiADCInterval = new uint[4] { 0, 0, 0, 0 };
            byte yErrorOption = 0;
            // Equal to the length of every read buffer below.
            uint requiredSamples = SAMPLES_TO_COLLECT;
            try
            {
                for (Int16 i = 0; i < 4; i++)
                {
                    mUSB4.SetControlMode(i, SPEED_TEST_MODE);
                }
                mUSB4.SetSamplingRateMultiplier(0);
                mUSB4.SetTimeBasedLogSettings(yModeArray, yModeCount, ySKIDArray, ySKIDCount, yAddressArray,
                                                   uiTimeIntervalArray, yADC0_RangeArray, uiADCInterval, yErrorOption, requiredSamples);
                
                // The FIFO is enabled and cleared and the timestamp reset before acquisition
                // starts; the read follows immediately.
                mUSB4.EnableFIFOBuffer();
                mUSB4.ClearFIFOBuffer();
                mUSB4.ResetTimeStamp();
                Status = $"Filling FIFO with {requiredSamples} samples.";
                mUSB4.StartAcquisition();
                ReadAndDisplayDataFromFIFOBuffer();
            }
            catch (Exception e)
            {
                // Only configuration failures land here, since the read method catches its own
                // exceptions; clearing the flag lets IsOKToGo become true again.
                Status = $"Failed to configure USB4: {e.Message}";
                IsTestRunning = false;
                return;
            }
        }

        private const int SAMPLES_TO_COLLECT = 500000;
        private const uint SPEED_TEST_MODE = 9388032;
        /// <summary>
        /// Sizes the fifteen field arrays, which are allocated once per reader with 500000 elements
        /// each and reused by every read.
        /// </summary>
        static int NumOfSamples = SAMPLES_TO_COLLECT;
        private uint[] uiTimeStampArray = new uint[NumOfSamples];
        private uint[] uiCount0Array = new uint[NumOfSamples];
        private uint[] uiCount1Array = new uint[NumOfSamples];
        private uint[] uiCount2Array = new uint[NumOfSamples];
        private uint[] uiCount3Array = new uint[NumOfSamples];
        private byte[] yStatus0Array = new byte[NumOfSamples];
        private byte[] yStatus1Array = new byte[NumOfSamples];
        private byte[] yStatus2Array = new byte[NumOfSamples];
        private byte[] yStatus3Array = new byte[NumOfSamples];
        private byte[] yInputArray = new byte[NumOfSamples];
        private byte[] yEStopArray = new byte[NumOfSamples];
        private uint[] uiADC0Array = new uint[NumOfSamples];
        private uint[] uiADC1Array = new uint[NumOfSamples];
        private uint[] uiADC2Array = new uint[NumOfSamples];
        private uint[] uiADC3Array = new uint[NumOfSamples];
        private uint uiReadTimeout = 0;

        private void ReadAndDisplayDataFromFIFOBuffer()
        {
            try
            {
                int iValuesRead;
                bool bRetStatus = false;
                uint uiValuesInBufferInBytes = 0;

                Stopwatch stopwatch = new Stopwatch();
      
                uint count = 0;
                double cumulative = 0;

                bRetStatus = mUSB4.GetFIFOBufferCount(out uiValuesInBufferInBytes);
                // If the count query fails or reports zero, no read happens and count stays 0,
                // which the check below turns into an error Status.
                if (bRetStatus && uiValuesInBufferInBytes != 0)
                {
                    {
                        // Passed by ref as the number of values requested, and the value after the
                        // call is the one used for the speed.
                        iValuesRead = SAMPLES_TO_COLLECT;

                        // The local stopwatch times only the ReadFIFOBuffer call.
                        stopwatch.Restart();
                        bRetStatus = mUSB4.ReadFIFOBuffer(ref iValuesRead, uiTimeStampArray, uiCount0Array, uiCount1Array, uiCount2Array, uiCount3Array,
                                                      yStatus0Array, yStatus1Array, yStatus2Array, yStatus3Array, yInputArray, yEStopArray,
                                                      uiADC0Array, uiADC1Array, uiADC2Array, uiADC3Array, uiReadTimeout);
                        stopwatch.Stop();

                        // Example: 500000 values read in 0.5 s give 500000 × 40 / 0.5 / 1e6 =
                        // 40.0.
                        Speed = (iValuesRead * 40) / stopwatch.Elapsed.TotalSeconds / 1e6;
                        count++;
                        cumulative += Speed;

                        bRetStatus = mUSB4.GetFIFOBufferCount(out uiValuesInBufferInBytes);
                    }
                }
                if (count == 0) throw new InvalidOperationException("No data in the FIFO buffer.");
                // After a single read count is 1, so AverageSpeed equals Speed; F2 prints 40 as
                // "40.00".
                AverageSpeed = cumulative / count;
                Status = $"USB4 FIFO read speed: {AverageSpeed.ToString("F2")} Megabytes/sec. Elapsed Time: {this.stopwatch.ElapsedMilliseconds} milliseconds";
            }
            catch (Exception ex)
            {
                Status = "ReadAndDisplayDataFromFIFOBuffer exception:" + ex.Message;
            }
            finally
            {
                // Runs on success and on failure, so the running flag is cleared whenever the read
                // ends.
                IsTestRunning = false;
            }
        }


        public double Speed
        {
            get
            {
                return mSpeed;
            }
            set
            {
                if (mSpeed != value)
                {
                    mSpeed = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public double AverageSpeed
        {
            get
            {
                return mAverageSpeed;
            }
            set
            {
                if (mAverageSpeed != value)
                {
                    mAverageSpeed = value;
                    NotifyPropertyChanged();
                }
            }
        }


        private USB4Wrapper.USB4 mUSB4;
        private int mDeviceCount;
        private short mDeviceNo;
        private bool mIsTestRunning;
        private double mSpeed;
        private double mAverageSpeed;

        private Stopwatch stopwatch = new Stopwatch();        

        public string Status
        {
            get
            {
                return mStatus;
            }
            set
            {
                if (mStatus != value)
                {
                    mStatus = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string mStatus;

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
