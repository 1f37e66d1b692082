/*
 * Reads the radio's memory over the owner's serial port into the owner's programData buffer, then
 * refreshes the owner's display. The Read click sets up and opens parentForm.sp, then runs
 * readHandle to the end on the UI thread. readHandle is a state machine over the static field
 * state: handshake, model check, password check, block reads, then a closing exchange. Each reply
 * is read from the owner's receivedData and receiveLen after an sp_DataReceive call, and most
 * steps set receiveLen back to 0 once they have checked it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
namespace _D200
{
    public class Form3 : Form
    {
        /// <summary>
        /// parentForm is set before Load can fire, so Form3_Load can read it.
        /// </summary>
        public Form3(Form1 parentForm)
        {
            this.InitializeComponent();
            this.parentForm = parentForm;
        }
        private void button2_Click(object sender, EventArgs e)
        {
            if (parentForm.sp.IsOpen)
                parentForm.sp.Close();
            this.Close();
        }

        /// <summary>
        /// Opens the port with the owner's chosen name and baud rate, one stop bit, no parity and
        /// DTR and RTS raised; data bits keep the port's current value. If the open throws, a
        /// localized message is shown and nothing else runs. Otherwise both buttons stay disabled
        /// while readHandle blocks the UI thread.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            try
            {

                // The port is closed first because SerialPort rejects a PortName change while it
                // is open.
                if (parentForm.sp.IsOpen)
                    parentForm.sp.Close();

                parentForm.sp.PortName = parentForm.selSerialName;
                parentForm.sp.BaudRate = parentForm.baudRate;
                parentForm.sp.StopBits = StopBits.One;
                parentForm.sp.Parity = Parity.None;
                parentForm.sp.DtrEnable = true;
                parentForm.sp.RtsEnable = true;

                parentForm.sp.Open();
            }
            catch (Exception)
            {
                if (parentForm.isEnglish)
                {
                    MessageBox.Show("Failed to open serial port！", "Error");
                }
                else
                {
                    MessageBox.Show("打开串口失败！", "错误提示");
                }
                
                return; }

            button1.Enabled = false;
            button2.Enabled = false;
            parentForm.sp_DataReceiveClear();
            this.readHandle();
            // DoEvents handles pending window messages while both buttons are still disabled,
            // since readHandle held the message loop for its whole run.
            Application.DoEvents();
            button1.Enabled = true;
            button2.Enabled = true;

        }
        /// <summary>
        /// Loops until a step returns. i is the device address of the next block, rxLen counts the
        /// bytes still to read (0x330 = 816, which is 51 blocks of blockSize 16), and iKey is a
        /// random byte from 0 to 254 for this run, since Random.Next excludes its upper bound. The
        /// last block is found after the switch by rxLen reaching 0, not by the address, because
        /// the address can jump.
        /// </summary>
        private void readHandle()
        {
            byte[] data = new byte[50];
            int i = 0, rxLen = 0x330, blockSize = 0x10;

            Random random = new Random();
            int iKey = random.Next(0, 0xff);

            while (true)
            {
                switch (Form3.state)
                {
                    case 0:
                        parentForm.sp_SendData(parentForm.HandshakeData, parentForm.HandshakeData.Length);
                        parentForm.sp_DataReceive(1);
                        Form3.handshakeTimes++;

                        // Success needs exactly one byte, and it must be "A". A failure before the
                        // third attempt leaves state at 0, so the next pass resends HandshakeData.
                        if (parentForm.sp_IsEqual(parentForm.receivedData, "A", 0, 1) && parentForm.receiveLen == 1)
                        {
                            Form3.state = 1;
                            parentForm.receiveLen = 0;
                            Form3.handshakeTimes = 0;
                            i = 0;
                            this.progressBar1.Value += this.progressBar1.Step;
                        }
                        else
                        {
                            if (Form3.handshakeTimes == 3)
                            {
                                parentForm.receiveLen = 0;
                                Form3.handshakeTimes = 0;
                                this.progressBar1.Value = 0;
                                try
                                {

                                    parentForm.sp.Close();

                                }
                                catch (Exception)
                                { }
                                if (parentForm.isEnglish)
                                {
                                    MessageBox.Show("Handshake failed！", "Error");
                                }
                                else
                                {
                                    MessageBox.Show("握手失败！", "错误提示"); 
                                }
                                
                                return;
                            }
                        }
                        break;
                    case 1:
                        {
                            // Model check: command 77 and the key go out. The 16-byte reply must
                            // have the owner's modelIndex at byte 14 and the key's bitwise
                            // complement cut to a byte at byte 15; key 0x3A needs 0xC5.
                            parentForm.sp_SendByte(77);
                            parentForm.sp_SendByte((byte)iKey);
                            parentForm.sp_DataReceive(16);
                            if ((parentForm.receiveLen != 16) || (parentForm.receivedData[14] != parentForm.modelIndex) || (parentForm.receivedData[15] != (byte)~iKey))
                            {
                                Form3.state = 0;
                                parentForm.receiveLen = 0;
                                this.progressBar1.Value = 0;
                                try
                                {

                                    parentForm.sp.Close();

                                }
                                catch (Exception)
                                { }
                                if (parentForm.isEnglish)
                                {
                                    MessageBox.Show("Model is wrong！", "Error");
                                }
                                else
                                {
                                    MessageBox.Show("机型验证失败！", "错误提示");
                                }
                                
                                return;
                            }
                            Form3.state = 2;
                            parentForm.receiveLen = 0;
                            this.progressBar1.Value += this.progressBar1.Step;
                            break;
                        }
                    case 2:
                        {
                            // The password is taken from programData at addrDebugData + 32 and
                            // sized by changePwd, but only six bytes are sent, so changePwd needs
                            // at least six elements. Each byte is XORed with the key shifted left
                            // by 1 to 6 and cut to eight bits. With key 0x3A, byte 0 uses 0x74
                            // (0x31 becomes 0x45), and byte 5 uses 0x80, since 0x3A << 6 = 0xE80.
                            byte[] password = new byte[parentForm.changePwd.Length];
                            parentForm.sp_DataAppend(password, 0, parentForm.programData, parentForm.addrDebugData + 32, password.Length);

                            parentForm.sp_SendByte(67);

                            parentForm.sp_SendByte((byte)(password[0] ^ (iKey << 1)));

                            parentForm.sp_SendByte((byte)(password[1] ^ (iKey << 2)));

                            parentForm.sp_SendByte((byte)(password[2] ^ (iKey << 3)));

                            parentForm.sp_SendByte((byte)(password[3] ^ (iKey << 4)));

                            parentForm.sp_SendByte((byte)(password[4] ^ (iKey << 5)));

                            parentForm.sp_SendByte((byte)(password[5] ^ (iKey << 6)));

                            parentForm.sp_DataReceive(1);
                            if (parentForm.sp_IsEqual(parentForm.receivedData, "A", 0, 1) && parentForm.receiveLen == 1)
                            {
                                Form3.state = 3;
                                parentForm.receiveLen = 0;
                                this.progressBar1.Value += this.progressBar1.Step;
                            }
                            else
                            {
                                Form3.state = 0;
                                parentForm.receiveLen = 0;
                                this.progressBar1.Value = 0;
                                try
                                {

                                    parentForm.sp.Close();

                                }
                                catch (Exception)
                                { }
                                if (parentForm.isEnglish)
                                {
                                    MessageBox.Show("Password mistake！", "Error");
                                }
                                else
                                {
                                    MessageBox.Show("密码验证失败！", "错误提示");
                                }
                                return;
                            }
                            break;
                        }
                    case 3:
                        {
                            // Request frame: command 82, the address low byte then high byte, then
                            // the block length; address 0x0130 gives 0x30, 0x01. The reply must be
                            // blockSize + 5 = 21 bytes, with the checksum of the 16 bytes from
                            // offset 4 in its last byte, index 20.
                            data[0] = 82;
                            data[1] = (byte)(i & 0xff);
                            data[2] = (byte)((i >> 8) & 0xff);
                            data[3] = (byte)blockSize;

                            parentForm.sp_SendData(data, 4);
                            parentForm.sp_DataReceive(blockSize + 5);
                            if ((parentForm.receiveLen != (blockSize + 5)) || (parentForm.receivedData[parentForm.receiveLen - 1] != parentForm.getCheckSum(parentForm.receivedData, 4, blockSize)))
                            {
                                Form3.state = 0;
                                parentForm.receiveLen = 0;
                                this.progressBar1.Value = 0;
                                try
                                {

                                    parentForm.sp.Close();

                                }
                                catch (Exception)
                                { }
                                if (parentForm.isEnglish)
                                {
                                    MessageBox.Show("Connection interrupted！", "Error");
                                }
                                else
                                {
                                    MessageBox.Show("连接中断！", "错误提示");
                                }
                                return;
                            }
                            this.progressBar1.Value += this.progressBar1.Step;
                            // The 16 data bytes from reply offset 4 are stored in programData at
                            // the same address i they were read from.
                            parentForm.sp_DataAppend(parentForm.programData, i, parentForm.receivedData, 4, blockSize);
                            i += blockSize;
                            // When the next address reaches addrPassword it jumps to
                            // addrSpecialCode, so that range is neither read nor stored. rxLen
                            // still drops by 16 per block, so 51 blocks are read either way.
                            if (i == parentForm.addrPassword)
                                i = parentForm.addrSpecialCode;

                            rxLen -= blockSize;
                            parentForm.receiveLen = 0;
                            break;
                        }
                    default:
                        break;
                }
                // After the 51st block, command 69 must be answered by a single "E". Any other
                // reply falls through to the connection-interrupted path below.
                if (rxLen == 0)
                {
                    parentForm.sp_SendByte(69);
                    parentForm.sp_DataReceive(1);
                    if (parentForm.sp_IsEqual(parentForm.receivedData, "E", 0, 1) && parentForm.receiveLen == 1)
                    {
                        Form3.state = 0;
                        parentForm.receiveLen = 0;
                        // readFlag is true only while the owner rebuilds its display from the new
                        // data. freqBandChange is false while freqBandIndex is set from
                        // GetFreqBandIndex. The model index comes from programData at
                        // addrDebugData + 158 (144 + 14).
                        parentForm.readFlag = true;
                        parentForm.modelIndex = parentForm.programData[parentForm.addrDebugData + 144 + 14];
                        parentForm.freqBandChange = false; // 变量初始化
                        parentForm.freqBandIndex = parentForm.GetFreqBandIndex(); // 设置频段编号
                        parentForm.freqBandChange = true; // 变量赋值

                        // 初始化
                        parentForm.displaySet();
                        parentForm.readFlag = false;

                        this.progressBar1.Value = 0;
                        try
                        {

                            parentForm.sp.Close();

                        }
                        catch (Exception)
                        { }
                        if (parentForm.isEnglish)
                        {
                            MessageBox.Show("Reading Complete！", "Notice");
                        }
                        else
                        {
                            MessageBox.Show("读取成功！", "提示");
                        }
                        
                        return;
                    }
                    Form3.state = 0;
                    parentForm.receiveLen = 0;
                    this.progressBar1.Value = 0;
                    try
                    {

                        parentForm.sp.Close();

                    }
                    catch (Exception)
                    { }
                    if (parentForm.isEnglish)
                    {
                        MessageBox.Show("Connection interrupted！", "Error");
                    }
                    else
                    {
                        MessageBox.Show("连接中断！", "错误提示");
                    }
                    return;
                }
            }
        }

        private void Form3_Load(object sender, EventArgs e)
        {
            if (parentForm.isEnglish)
            {
                this.Text = "Read";
                button1.Text = "Read";
                button2.Text = "Cancel";
            }
            else
            {
                this.Text = "从对讲机读取信息";
                button1.Text = "读频";
                button2.Text = "取消";
            }
            // Integer division, for example sizeTotalData 100 gives 100 / 16 + 1 = 7. This
            // replaces the designer's Maximum of 38.
            this.progressBar1.Maximum = parentForm.sizeTotalData / 0x10 + 1;
        }

        private Form1 parentForm;
        private IContainer components;
        private Button button1;
        private Button button2;
        private ProgressBar progressBar1;
        /// <summary>
        /// Static, so shared by every Form3 and kept between dialogs. readHandle starts from
        /// whatever state holds; each of its returns leaves it at 0, so the next read begins with
        /// the handshake.
        /// </summary>
        static int state=0;
        static int handshakeTimes = 0;



        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. AcceptButton makes Enter trigger Read, and the progress bar's Step of 1
        /// is what each finished step adds.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form3));
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(86, 45);
            this.button1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(84, 33);
            this.button1.TabIndex = 0;
            this.button1.Text = "读频";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(270, 45);
            this.button2.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(84, 33);
            this.button2.TabIndex = 1;
            this.button2.Text = "取消";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(0, 112);
            this.progressBar1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.progressBar1.Maximum = 38;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(451, 31);
            this.progressBar1.Step = 1;
            this.progressBar1.TabIndex = 2;
            // 
            // Form3
            // 
            this.AcceptButton = this.button1;
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(451, 143);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form3";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "从对讲机读取信息";
            this.Load += new System.EventHandler(this.Form3_Load);
            this.ResumeLayout(false);

        }
    }
}
