// Stand-in for the USB4 counter device and its maker's wrapper library (USB4Wrapper.USB4), so the
// program and its tests run without the hardware; the real wrapper replaces it on a machine with
// the device. It presents as many devices as the USB4_DEVICES environment variable says (default 1)
// and keeps the FIFO buffer in memory.
using System;
using System.Collections.Generic;

namespace USB4Wrapper
{
    public class USB4
    {
        /// <summary>
        /// Bytes one sample takes in the FIFO, as USB4Reader counts them.
        /// </summary>
        private const int BYTES_PER_SAMPLE = 40;

        public short DeviceNo
        {
            get;
            set;
        }

        public int DeviceCount()
        {
            string devices = Environment.GetEnvironmentVariable("USB4_DEVICES");
            return string.IsNullOrEmpty(devices) ? 1 : int.Parse(devices);
        }

        public bool Initialize()
        {
            return DeviceCount() > 0;
        }

        public void Shutdown()
        {
            mFIFOEnabled = false;
            ClearFIFOBuffer();
        }

        public void SetControlMode(short channel, uint mode)
        {
            mControlModes[channel] = mode;
        }

        public void SetSamplingRateMultiplier(int multiplier)
        {
            mSamplingRateMultiplier = multiplier;
        }

        public void SetTimeBasedLogSettings(byte[] modes, byte modeCount, byte[] skids, byte skidCount, byte[] addresses,
                                            ushort[] timeIntervals, byte[] adc0Ranges, uint[] adcIntervals, byte errorOption, uint requiredSamples)
        {
            mRequiredSamples = requiredSamples;
        }

        public void EnableFIFOBuffer()
        {
            mFIFOEnabled = true;
        }

        public void ClearFIFOBuffer()
        {
            mFIFO.Clear();
        }

        public void ResetTimeStamp()
        {
            mTimeStamp = 0;
        }

        /// <summary>
        /// Puts the required number of samples into the FIFO, when it is enabled.
        /// </summary>
        public void StartAcquisition()
        {
            for (uint i = 0; mFIFOEnabled && i < mRequiredSamples; i++)
            {
                mFIFO.Enqueue(mTimeStamp++);
            }
        }

        public bool GetFIFOBufferCount(out uint bytes)
        {
            bytes = (uint)(mFIFO.Count * BYTES_PER_SAMPLE);
            return true;
        }

        /// <summary>
        /// Moves up to valuesRead samples out of the FIFO into the arrays and sets valuesRead to the
        /// number moved; only the time stamps vary, the other values are zero.
        /// </summary>
        public bool ReadFIFOBuffer(ref int valuesRead, uint[] timeStamps, uint[] count0, uint[] count1, uint[] count2, uint[] count3,
                                   byte[] status0, byte[] status1, byte[] status2, byte[] status3, byte[] inputs, byte[] eStops,
                                   uint[] adc0, uint[] adc1, uint[] adc2, uint[] adc3, uint timeout)
        {
            valuesRead = Math.Min(valuesRead, mFIFO.Count);
            for (int i = 0; i < valuesRead; i++)
            {
                timeStamps[i] = mFIFO.Dequeue();
            }
            foreach (Array values in new Array[] { count0, count1, count2, count3, status0, status1, status2, status3, inputs, eStops, adc0, adc1, adc2, adc3 })
            {
                Array.Clear(values, 0, valuesRead);
            }
            return true;
        }

        private readonly Queue<uint> mFIFO = new Queue<uint>();
        private readonly uint[] mControlModes = new uint[4];
        private int mSamplingRateMultiplier;
        private uint mRequiredSamples;
        private uint mTimeStamp;
        private bool mFIFOEnabled;
    }
}
