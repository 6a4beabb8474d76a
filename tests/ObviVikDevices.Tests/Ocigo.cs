using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Xunit;

// The simulated worlds of the stand-ins are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObviVik.Devices.Tests
{
    static class Ocigo
    {
        public const byte MouthpieceIn = 0x80;
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// An 11-byte status frame: byte 5 the error bits; byte 6 bit 7 mouthpiece in, bits 4-6 the
        /// battery step, bits 0-3 the state; bytes 7-8 the measure in thousandths, low byte first.
        /// </summary>
        public static byte[] Frame(byte errors, byte status, byte measureLow = 0, byte measureHigh = 0)
            => new byte[] { 0x0A, 0x00, 0x00, 0xC2, 0xC1, errors, status, measureLow, measureHigh, 0x00, 0x00 };

        /// <summary>
        /// Completes once the condition holds, checked on each property change; fails after the
        /// timeout.
        /// </summary>
        public static async Task Until(INotifyPropertyChanged source, Func<bool> condition)
        {
            var reached = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void Check(object sender, PropertyChangedEventArgs e)
            {
                if (condition())
                    reached.TrySetResult();
            }

            source.PropertyChanged += Check;
            try
            {
                Check(source, null);
                await reached.Task.WaitAsync(Timeout);
            }
            finally
            {
                source.PropertyChanged -= Check;
            }
        }
    }
}
