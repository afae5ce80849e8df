/*
 * Sends a firmware image from a chosen file to a device over a serial port, one frame at a time,
 * and waits for each frame to be acknowledged before sending the next. button2_Click reads the
 * file into buf and hands the port over from the shared Modbus connection to serialPort1. It then
 * sends a fixed command, reopens the port at 115200 baud, sends a handshake string and starts a
 * background loop that sends the frames. SerialPort1_DataReceived runs on the port's event thread:
 * it detects the handshake reply, compares each echoed XOR, and either lets the loop go on or
 * steps current_page back so the frame is sent again. These threads share state only through
 * instance fields, and the loop in UpdateForm_Load copies the display fields onto the controls.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HslCommunication;
using HslCommunication.ModBus;
using HslCommunication.Serial;

namespace WindowsFormsApp1
{
    public class UpdateForm : Form
    {
        /// <summary>
        /// Set by the receive handler once "DDEEFF" arrives. Until then, replies are parsed as
        /// handshake text and the sender loop sends no frame.
        /// </summary>
        private bool IAP_Handshake_flag;
        /// <summary>
        /// Starts true so the first frame goes out as soon as the handshake succeeds. The sender
        /// loop clears it when a frame leaves, and the receive handler sets it again on a matching
        /// reply, whether the checksum agrees or not.
        /// </summary>
        private bool IAP_FrameReceive_Finished_flag = true;
        /// <summary>
        /// True while a sent frame waits for its reply; the receive handler examines frame replies
        /// only while it is set.
        /// </summary>
        private bool IAP_FrameSend_Finished_flag;
        /// <summary>
        /// Ends the sender loop's do-while; it is set only when the final frame is acknowledged.
        /// </summary>
        private bool IAP_FrameAllSend_Finished_flag;
        private int Open_File_array_length;
        /// <summary>
        /// Number of full 2048-byte pages; the remainder travels in one extra frame.
        /// </summary>
        private int pagecount;
        /// <summary>
        /// Zero-based index of the next page to send; the frame number on the wire is this value
        /// plus one.
        /// </summary>
        private byte current_page;
        /// <summary>
        /// One-byte arrays let each marker and number go through serialPort1.Write, which takes an
        /// array.
        /// </summary>
        private byte[] IAP_Frame_Num = new byte[1];
        private byte[] IAP_Frame_Start = new byte[] { 90 };
        private byte[] IAP_Frame_End = new byte[] { 170 };
        /// <summary>
        /// Marks the final frame; the device's reply to that frame carries the same two bytes at
        /// indexes 3 and 4.
        /// </summary>
        private byte[] IAP_Frame_End2 = new byte[] { 245, 95 };
        private byte[] IAP_buffer = new byte[2100];
        /// <summary>
        /// Holds the whole file. A file longer than 120000 bytes makes the read throw, and
        /// button2_Click shows the message and returns.
        /// </summary>
        private byte[] buf = new byte[120000];
        private int IAP_Handshake_Timeout = 5000;
        /// <summary>
        /// Index 0 holds the XOR of the frame just sent, and index 1 the value the device echoes
        /// back.
        /// </summary>
        private byte[] checkXor = new byte[2];
        private string hand_code = "AABBCC1";
        /// <summary>
        /// Milliseconds counted by the sender loop and compared against IAP_Handshake_Timeout.
        /// </summary>
        private int timer1_count;
        /// <summary>
        /// This field and str_label2, button2Enabled and progressBar1Value are written by
        /// background threads and copied onto the controls by the UpdateForm_Load loop.
        /// </summary>
        private string str_textbox = string.Empty;
        private string str_label2 = string.Empty;
        private string filename;
        /// <summary>
        /// Six characters taken from the handshake reply, starting at its first "D".
        /// </summary>
        private string IAP_Handshake_code;
        private bool button2Enabled = true;
        private int progressBar1Value;
        private IContainer components;
        private Button button1;
        private Label label1;
        private Button button2;
        private ProgressBar progressBar1;
        private TextBox textBox3;
        private RadioButton radioButton1;
        private RadioButton radioButton2;
        private OpenFileDialog openFileDialog1;
        private SerialPort serialPort1;
        private Label label2;
        public UpdateForm()
        {
            InitializeComponent();
            openFileDialog1 = new OpenFileDialog();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            progressBar1Value = 0;
            str_textbox = "";
            label2.Text = "";
            IAP_FrameAllSend_Finished_flag = false;
            FileStream fileStream = null;
            try
            {
                // If no file has been chosen, filename is null, so the constructor throws and the
                // catch below shows the error.
                fileStream = new FileStream(filename, FileMode.Open);
                var binaryReader = new BinaryReader(fileStream);
                binaryReader.BaseStream.Seek(0L, SeekOrigin.Begin);
                Open_File_array_length = (int)fileStream.Length;
                binaryReader.Read(buf, 0, Open_File_array_length);
                // Integer division. Example: a 4096-byte file gives 2 full pages and a 0-byte
                // remainder.
                pagecount = Open_File_array_length / 2048;
                binaryReader.Close();
                fileStream.Close();
            }
            catch (Exception ex)
            {
                fileStream?.Close();
                MessageBox.Show(ex.Message);
                return;
            }
            GlobalVarAndFunc.update_firmware = true;
            Thread.Sleep(500);
            // The Modbus connection uses the same port name, so it is closed before serialPort1
            // opens that port; it is reopened on success or timeout.
            GlobalVarAndFunc.modbus.Close();
            GlobalVarAndFunc.modbus.Dispose();
            serialPort1.Close();
            serialPort1.Dispose();
            serialPort1.PortName = GlobalVarAndFunc.portname;
            serialPort1.BaudRate = GlobalVarAndFunc.baudrate;
            serialPort1.StopBits = StopBits.One;
            serialPort1.Parity = Parity.None;
            serialPort1.RtsEnable = false;
            serialPort1.Open();
            IAP_Handshake_Timeout = 5000;
            IAP_Handshake_flag = false;
            button2Enabled = false;
            byte[] bootloaderCommand = new byte[]
            {
                1,
                6,
                48,
                0,
                0,
                90,
                6,
                241
            };
            // The fixed command goes out once at the configured baud rate, and no reply to it is
            // read before the port is reopened at 115200.
            serialPort1.Write(bootloaderCommand, 0, bootloaderCommand.Length);
            Thread.Sleep(200);
            serialPort1.Close();
            serialPort1.Dispose();
            serialPort1.PortName = GlobalVarAndFunc.portname;
            serialPort1.BaudRate = 115200;
            serialPort1.StopBits = StopBits.One;
            serialPort1.Parity = Parity.None;
            serialPort1.RtsEnable = false;
            serialPort1.Open();
            // The selected radio button only chooses the handshake string; either way, the reply
            // the receive handler accepts is "DDEEFF".
            if (radioButton1.Checked)
            {
                hand_code = "AABBCC0";
            }
            else
            {
                hand_code = "AABBCC1";
            }
            byte[] handCodeBytes = Encoding.Default.GetBytes(hand_code);
            serialPort1.Write(handCodeBytes, 0, hand_code.Length);
            Thread.Sleep(100);
            // The maximum is pagecount + 1 because the remainder frame counts as one more step.
            progressBar1.Maximum = pagecount + 1;
            progressBar1Value = 0;
            label2.Text = "";
            timer1_count = 0;
            // The sender loop runs on a thread-pool thread, checking state every 100 ms until the
            // final frame is acknowledged or the timeout breaks out.
            Task.Run(delegate 
            {
                do
                {
                    Thread.Sleep(100);
                    timer1_count += 100;
                    // Counting goes up in 100 ms steps from 0 and starts again at the handshake and
                    // at each frame sent, so a 5000 ms timeout matches after 50 passes with no
                    // handshake, or with no reply to the frame last sent.
                    if (this.timer1_count == this.IAP_Handshake_Timeout)
                    {
                        // Before the handshake the log text is replaced; after it, the failure
                        // line is appended to the frame log.
                        this.str_textbox = this.IAP_Handshake_flag ? this.str_textbox + ">> Upgrade Failed!\r\n" : ">> Handshake Failed!\r\n";
                        this.button2Enabled = true;
                        this.str_label2 = "Upgrade Failed";
                        this.serialPort1.Close();
                        this.serialPort1.Dispose();
                        // Rebuilds the Modbus port with the configured settings so normal
                        // communication resumes.
                        GlobalVarAndFunc.modbus.SerialPortInni(delegate (SerialPort sp)
                        {
                            sp.PortName = GlobalVarAndFunc.portname;
                            sp.BaudRate = GlobalVarAndFunc.baudrate;
                            sp.DataBits = 8;
                            sp.StopBits = StopBits.One;
                            sp.Parity = Parity.None;
                            sp.RtsEnable = false;
                        });
                        GlobalVarAndFunc.modbus.Open();
                        GlobalVarAndFunc.update_firmware = false;
                        // A transfer cut off here leaves no frame in flight for the next run.
                        IAP_Handshake_code = "";
                        current_page = 0;
                        IAP_FrameReceive_Finished_flag = true;
                        break;
                    }
                    // A frame goes out only after the handshake and after the previous frame's
                    // reply has been handled.
                    if (this.IAP_Handshake_flag && this.IAP_FrameReceive_Finished_flag)
                    {
                        str_label2 = "Upgrading";
                        // Full 2048-byte pages go first and the remainder goes last. Example: a
                        // 5000-byte file gives pagecount 2, so frames 1 and 2 carry 2048 bytes each
                        // and frame 3 carries the remaining 904.
                        if (current_page < pagecount)
                        {
                            this.IAP_Frame_Num[0] = (byte)(current_page + 1);
                            for (int i = 0; i < 2048; i++)
                            {
                                this.IAP_buffer[i] = this.buf[current_page * 2048 + i];
                            }
                            this.checkXor[0] = this.Get_CheckXor(this.IAP_buffer, 2048);
                            this.serialPort1.Write(this.IAP_Frame_Start, 0, 1);
                            this.serialPort1.Write(this.IAP_Frame_Num, 0, 1);
                            this.serialPort1.Write(this.IAP_buffer, 0, 2048);
                            this.serialPort1.Write(this.IAP_Frame_End, 0, 1);
                            this.serialPort1.Write(this.checkXor, 0, 1);
                            this.IAP_FrameSend_Finished_flag = true;
                            this.IAP_FrameReceive_Finished_flag = false;
                            this.timer1_count = 0;
                            // This is advanced after each frame, the final one too. On a checksum
                            // mismatch the receive handler steps it back, so the same page is sent
                            // again.
                            this.current_page += 1;
                        }
                        else
                        {
                            // After this branch runs, current_page is pagecount + 1, which tells
                            // the receive handler to expect a five-byte reply.
                            int lastFrameLength = this.Open_File_array_length % 2048;
                            this.IAP_Frame_Num[0] = (byte)(current_page + 1);
                            for (int j = 0; j < lastFrameLength; j++)
                            {
                                this.IAP_buffer[j] = this.buf[j + current_page * 2048];
                            }
                            this.checkXor[0] = this.Get_CheckXor(this.IAP_buffer, lastFrameLength);
                            this.serialPort1.Write(this.IAP_Frame_Start, 0, 1);
                            this.serialPort1.Write(this.IAP_Frame_Num, 0, 1);
                            this.serialPort1.Write(this.IAP_buffer, 0, lastFrameLength);
                            this.serialPort1.Write(this.IAP_Frame_End2, 0, 2);
                            this.serialPort1.Write(this.checkXor, 0, 1);
                            this.IAP_FrameSend_Finished_flag = true;
                            this.IAP_FrameReceive_Finished_flag = false;
                            this.timer1_count = 0;
                            this.current_page += 1;
                        }
                    }
                }
                while (!this.IAP_FrameAllSend_Finished_flag);
            });
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // If the dialog is cancelled, the previously chosen filename stays in effect.
            openFileDialog1.FileName = "";
            openFileDialog1.Multiselect = false;
            openFileDialog1.Title = "Please Select *.bin";
            openFileDialog1.Filter = "(*.fp, *.bin) | *.fp; *.bin";
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                filename = openFileDialog1.FileName;
                label1.Text = filename;
            }
        }

        private void UpdateForm_Load(object sender, EventArgs e)
        {
            radioButton1.Checked = true;
            radioButton2.Checked = false;
            // Runs for the life of the form. Invoke blocks until the UI thread has applied the
            // four values, so the controls refresh about every 100 ms.
            Task.Run(() => {
                while (true)
                {
                    Action update = delegate
                    {
                        this.textBox3.Text = str_textbox;
                        label2.Text = str_label2;
                        progressBar1.Value = progressBar1Value;
                        button2.Enabled = button2Enabled;
                    };
                    Invoke(update);
                    Thread.Sleep(100);
                }
            });
        }

        private void SerialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The 50 ms pause lets more of a reply arrive before BytesToRead is sampled.
            Thread.Sleep(50);
            if (serialPort1.IsOpen)
            {
                int bytesToRead = serialPort1.BytesToRead;
                // A reply not yet whole stays in the port and is read with the rest on a later
                // event: six bytes for the handshake, four for a frame, five for the final frame.
                if (bytesToRead < (!IAP_Handshake_flag ? 6 : current_page > pagecount ? 5 : 4))
                {
                    return;
                }
                byte[] received = new byte[bytesToRead];
                serialPort1.Read(received, 0, bytesToRead);
                string text;
                if (!IAP_Handshake_flag)
                {
                    text = Encoding.ASCII.GetString(received);
                    // Example: the text "xxDDEEFF" gives codeStart 2 and the code "DDEEFF". With
                    // fewer than six characters after the "D", the previous code is kept.
                    int codeStart = text.IndexOf("D");
                    if (codeStart >= 0 && codeStart + 6 <= text.Length)
                    {
                        IAP_Handshake_code = text.Substring(codeStart, 6);
                    }
                    if (IAP_Handshake_code == "DDEEFF")
                    {
                        str_textbox = ">> Handshake Successful,Ready To Send The Firmware!\r\n";
                        str_textbox += ">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>\r\n";
                        IAP_Handshake_flag = true;
                        // Restarts the timeout count so the frame phase gets its own 5000 ms.
                        timer1_count = 0;
                    }
                }
                // After a handshake reply this flag is still false, so the same call ends without
                // frame checks.
                if (IAP_FrameSend_Finished_flag)
                {
                    // A frame reply is laid out as start 90, frame number, echoed XOR, then end
                    // 170.
                    if (received[0] == IAP_Frame_Start[0] && received[3] == IAP_Frame_End[0])
                    {
                        checkXor[1] = received[2];
                        if (checkXor[1] == checkXor[0])
                        {
                            // The byte count shown is the frame number times 2048. Example: frame
                            // 2 reports 4096 bytes.
                            str_textbox = str_textbox + ">> Successfully Sent " + received[1].ToString() + " Frames,Total Of " + (received[1] * 2048).ToString() + " Bytes!";
                            str_textbox += "\r\n";
                            IAP_FrameReceive_Finished_flag = true;
                            IAP_FrameSend_Finished_flag = false;
                            progressBar1Value++;
                            return;
                        }
                        IAP_FrameReceive_Finished_flag = true;
                        IAP_FrameSend_Finished_flag = false;
                        // Stepping back makes the sender loop resend the same page, since the
                        // flags above let it send at once.
                        current_page--;
                    }
                    // Short-circuit order means index 4 is read only when index 3 already matches
                    // the first final-frame marker.
                    if (received[0] == IAP_Frame_Start[0] && received[3] == IAP_Frame_End2[0] && received[4] == IAP_Frame_End2[1])
                    {
                        checkXor[1] = received[2];
                        if (checkXor[1] == checkXor[0])
                        {
                            str_textbox = str_textbox + ">> Successfully Sent " + received[1].ToString() + " Frames, Total Of " + Open_File_array_length + " Bytes!";
                            str_textbox += "\r\n";
                            progressBar1Value++;
                            str_textbox += ">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>\r\n";
                            str_textbox += ">>>>>>>>>>>>>>>>>>>>Upgrade Successful>>>>>>>>>>>>>>>>>\r\n";
                            str_textbox += ">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>\r\n";
                            str_label2 = "Upgrade Successful";
                            // Clears every piece of transfer state so the next click on button2
                            // starts from the handshake.
                            Array.Clear(checkXor, 0, checkXor.Length);
                            Array.Clear(buf, 0, buf.Length);
                            Open_File_array_length = 0;
                            IAP_Handshake_code = "";
                            current_page = 0;
                            timer1_count = 0;
                            button2Enabled = true;
                            IAP_Handshake_flag = false;
                            IAP_FrameReceive_Finished_flag = true;
                            IAP_FrameSend_Finished_flag = false;
                            IAP_FrameAllSend_Finished_flag = true;
                            serialPort1.Close();
                            serialPort1.Dispose();
                            GlobalVarAndFunc.modbus.SerialPortInni(delegate (SerialPort sp)
                            {
                                sp.PortName = GlobalVarAndFunc.portname;
                                sp.BaudRate = GlobalVarAndFunc.baudrate;
                                sp.DataBits = 8;
                                sp.StopBits = StopBits.One;
                                sp.Parity = Parity.None;
                                sp.RtsEnable = false;
                            });
                            GlobalVarAndFunc.modbus.Open();
                            GlobalVarAndFunc.update_firmware = false;
                            return;
                        }
                        IAP_FrameReceive_Finished_flag = true;
                        IAP_FrameSend_Finished_flag = false;
                        current_page--;
                    }
                }
            }
        }

        /// <summary>
        /// XORs the first len bytes together; len 0 gives 0. Example: bytes 1 and 3 give 2.
        /// </summary>
        public byte Get_CheckXor(byte[] data, int len)
        {
            byte b = 0;
            for (int i = 0; i < len; i++)
            {
                b ^= data[i];
            }
            return b;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and wires the two button handlers, the port's DataReceived handler
        /// and Load. serialPort1 is added to components, so the form's Dispose disposes it.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            button1 = new Button();
            label1 = new Label();
            button2 = new Button();
            progressBar1 = new ProgressBar();
            textBox3 = new TextBox();
            radioButton1 = new RadioButton();
            radioButton2 = new RadioButton();
            openFileDialog1 = new OpenFileDialog();
            serialPort1 = new SerialPort(components);
            label2 = new Label();
            SuspendLayout();
            button1.Location = new Point(24, 36);
            button1.Margin = new Padding(4);
            button1.Name = "button1";
            button1.Size = new Size(88, 29);
            button1.TabIndex = 0;
            button1.Text = "导入固件";
            button1.UseVisualStyleBackColor = true;
            button1.Click += new EventHandler(button1_Click);
            label1.AutoSize = true;
            label1.Location = new Point(30, 82);
            label1.Margin = new Padding(4, 0, 4, 0);
            label1.Name = "label1";
            label1.Size = new Size(31, 15);
            label1.TabIndex = 1;
            label1.Text = "   ";
            button2.Location = new Point(24, 151);
            button2.Margin = new Padding(4);
            button2.Name = "button2";
            button2.Size = new Size(100, 29);
            button2.TabIndex = 2;
            button2.Text = " 升级";
            button2.UseVisualStyleBackColor = true;
            button2.Click += new EventHandler(button2_Click);
            progressBar1.Location = new Point(152, 151);
            progressBar1.Margin = new Padding(4);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(345, 29);
            progressBar1.TabIndex = 6;
            textBox3.Location = new Point(24, 201);
            textBox3.Margin = new Padding(4);
            textBox3.Multiline = true;
            textBox3.Name = "textBox3";
            textBox3.ReadOnly = true;
            textBox3.ScrollBars = ScrollBars.Vertical;
            textBox3.Size = new Size(670, 324);
            textBox3.TabIndex = 28;
            radioButton1.AutoSize = true;
            radioButton1.Checked = true;
            radioButton1.Location = new Point(24, 115);
            radioButton1.Margin = new Padding(4);
            radioButton1.Name = "radioButton1";
            radioButton1.Size = new Size(103, 19);
            radioButton1.TabIndex = 29;
            radioButton1.TabStop = true;
            radioButton1.Text = "仅升级固件";
            radioButton1.UseVisualStyleBackColor = true;
            radioButton2.AutoSize = true;
            radioButton2.Location = new Point(208, 115);
            radioButton2.Margin = new Padding(4);
            radioButton2.Name = "radioButton2";
            radioButton2.Size = new Size(178, 19);
            radioButton2.TabIndex = 30;
            radioButton2.TabStop = true;
            radioButton2.Text = "升级固件且参数初始化";
            radioButton2.UseVisualStyleBackColor = true;
            openFileDialog1.FileName = "openFileDialog1";
            serialPort1.DataReceived += new SerialDataReceivedEventHandler(SerialPort1_DataReceived);
            label2.AutoSize = true;
            label2.Location = new Point(505, 158);
            label2.Margin = new Padding(4, 0, 4, 0);
            label2.Name = "label2";
            label2.Size = new Size(31, 15);
            label2.TabIndex = 31;
            label2.Text = "   ";
            AutoScaleDimensions = new SizeF(8f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(725, 538);
            Controls.Add(label2);
            Controls.Add(radioButton2);
            Controls.Add(radioButton1);
            Controls.Add(textBox3);
            Controls.Add(progressBar1);
            Controls.Add(button2);
            Controls.Add(label1);
            Controls.Add(button1);
            Margin = new Padding(4);
            Name = "UpdateForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "UpdateForm";
            Load += new EventHandler(UpdateForm_Load);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
