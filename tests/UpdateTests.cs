using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SerialEvents;
using WindowsFormsApp1;
using Xunit;

namespace WindowsFormsApp1.Tests
{
    /// <summary>
    /// UpdateForm on its own UI thread, with the DataReceived stand-in running.
    /// </summary>
    public class FormFixture : IDisposable
    {
        public UpdateForm Form;

        public FormFixture()
        {
            // Without the pump, no DataReceived event would reach the form's ports under Mono.
            DataReceivedPump.Start();
            ManualResetEvent shown = new ManualResetEvent(false);
            // The form lives on its own STA thread running a message loop; every later access to
            // it goes through Invoke on that thread.
            Thread ui = new Thread(() =>
            {
                Form = new UpdateForm();
                Form.Shown += (sender, e) => shown.Set();
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            // Blocks until the form is shown, so no test invokes on a form whose handle does not
            // exist yet.
            shown.WaitOne();
        }

        public T Field<T>(string name)
        {
            // Reads a private instance field by name; a wrong name fails with a null reference.
            return (T)typeof(UpdateForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        /// <summary>
        /// Sets the file the dialog would return and clicks 升级, then waits for the end.
        /// </summary>
        public void Upgrade(string file)
        {
            // Takes the place of the file dialog: the path goes straight into the form's private
            // filename field.
            typeof(UpdateForm).GetField("filename", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, file);
            Form.Invoke((Action)(() => Field<Button>("button2").PerformClick()));
            Stopwatch watch = Stopwatch.StartNew();
            // Done only when update_firmware is false and button2 is enabled again, checked on the
            // UI thread; after 30 s it returns anyway and the assertions report the state.
            while ((GlobalVarAndFunc.update_firmware || !(bool)Form.Invoke((Func<bool>)(() => Field<Button>("button2").Enabled))) && watch.Elapsed.TotalSeconds < 30)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Closing on the UI thread ends Application.Run there.
            Form.Invoke((Action)Form.Close);
        }
    }

    [Collection("BMS")]
    public class UpdateTests : IClassFixture<FormFixture>
    {
        private readonly BmsFixture bms;
        private readonly FormFixture form;

        public UpdateTests(BmsFixture bms, FormFixture form)
        {
            this.bms = bms;
            this.form = form;
        }

        /// <summary>
        /// Writes random firmware of the given length to NAME.bin and has the stand-in write the
        /// image it receives to NAME-image.bin.
        /// </summary>
        private byte[] WriteFirmware(string name, int length, out string file)
        {
            byte[] firmware = new byte[length];
            // Seeding with the length makes each size's content the same from run to run.
            new Random(length).NextBytes(firmware);
            file = Path.Combine(bms.Folder, name + ".bin");
            File.WriteAllBytes(file, firmware);
            // Each test gets its own image file, so an image left by an earlier test cannot pass
            // the comparison.
            bms.Bms.ImagePath = Path.Combine(bms.Folder, name + "-image.bin");
            return firmware;
        }

        private string Shown(string control)
        {
            return (string)form.Form.Invoke((Func<string>)(() => form.Field<Control>(control).Text));
        }

        [Fact]
        public void FirmwareIsSentToTheBootloaderAndPollingResumes()
        {
            string file;
            // 5000 bytes go as two 2048-byte frames and a final frame of 904 bytes, hence progress
            // 3 of 3 and an image of (3 - 1) * 2048 + 904 = 5000 bytes.
            byte[] firmware = WriteFirmware("firmware", 5000, out file);
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                form.Upgrade(file);
                Thread.Sleep(300);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal("Upgrade Successful", Shown("label2"));
            Assert.Contains("Upgrade Successful", Shown("textBox3"));
            ProgressBar progress = form.Field<ProgressBar>("progressBar1");
            Assert.Equal(3, (int)form.Form.Invoke((Func<int>)(() => progress.Value)));
            Assert.Equal(3, progress.Maximum);
            Assert.Equal(firmware, File.ReadAllBytes(bms.Bms.ImagePath));
            Assert.Contains("handshake AABBCC0", log.ToString());
            Assert.False(GlobalVarAndFunc.update_firmware);
            Assert.True(GlobalVarAndFunc.modbus.ReadUInt16("400", 1).IsSuccess);
        }

        [Fact]
        public void RepliesInPiecesAndAFinalChecksumMismatchStillUpgrade()
        {
            string file;
            byte[] firmware = WriteFirmware("pieces", 5000, out file);
            // Every bootloader reply now arrives in two halves 150 ms apart, so the form must
            // gather one reply across several reads.
            bms.Bms.SplitReplies = true;
            // The first final frame is answered with the complement of its XOR, so that frame has
            // to be sent again.
            bms.Bms.BadFinalChecksums = 1;
            try
            {
                form.Upgrade(file);
                Thread.Sleep(300);
            }
            finally
            {
                bms.Bms.SplitReplies = false;
            }

            Assert.Equal("Upgrade Successful", Shown("label2"));
            // Zero shows the wrong checksum was really sent and used up, so the success above came
            // after a resend.
            Assert.Equal(0, bms.Bms.BadFinalChecksums);
            // One step per frame: the final frame is sent again, not the page before it.
            Assert.Equal(3, form.Field<int>("progressBar1Value"));
            Assert.Equal(firmware, File.ReadAllBytes(bms.Bms.ImagePath));
        }

        [Fact]
        public void NoReplyToAFrameEndsInUpgradeFailedAndTheNextUpgradeWorks()
        {
            string file;
            // 3000 bytes make one full frame and a final frame of 952 bytes.
            byte[] firmware = WriteFirmware("unanswered", 3000, out file);
            // The handshake is still answered but no frame is, so the failure comes while frames
            // are being sent.
            bms.Bms.IgnoreFrames = true;
            try
            {
                form.Upgrade(file);
            }
            finally
            {
                bms.Bms.IgnoreFrames = false;
            }
            Assert.Equal("Upgrade Failed", Shown("label2"));
            Assert.False(GlobalVarAndFunc.update_firmware);

            // The device left waiting in its bootloader is reset.
            bms.Bms.Stop();
            bms.Bms.Start();
            form.Upgrade(file);
            Thread.Sleep(300);
            Assert.Equal("Upgrade Successful", Shown("label2"));
            Assert.Equal(firmware, File.ReadAllBytes(bms.Bms.ImagePath));
        }

        [Fact]
        public void NoAnswerEndsInHandshakeFailedAndRestoresTheLink()
        {
            bms.Bms.Stop();
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                form.Upgrade(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml"));
            }
            finally
            {
                bms.Bms.Start();
            }

            // Bounds how long the form waits before it reports the failed handshake.
            Assert.InRange(watch.Elapsed.TotalSeconds, 5, 15);
            Assert.Contains("Handshake Failed", Shown("textBox3"));
            Assert.Equal("Upgrade Failed", Shown("label2"));
            Assert.False(GlobalVarAndFunc.update_firmware);
            // After the restart a read must succeed, so the failed upgrade left the Modbus link
            // usable.
            Assert.True(GlobalVarAndFunc.modbus.ReadUInt16("400", 1).IsSuccess);
        }
    }
}
