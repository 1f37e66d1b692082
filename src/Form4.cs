/*
 * Writes the owner's programData buffer to the radio over the owner's serial port and, when asked,
 * sends a new password. The Write click sets up and opens parentForm.sp, then runs writeHandle to
 * the end on the UI thread. writeHandle is a state machine over the static field state with the
 * same handshake, model and password steps as the read dialog. These are followed by block writes
 * that each wait for an "A" reply, then an optional changePwd upload and a closing command that
 * must get "E". Every return inside writeHandle closes the port first or just after its message.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
namespace _D200
{
    public class Form4 : Form
    {
        public Form4(Form1 parentForm)
        {
            this.InitializeComponent();
            this.parentForm = parentForm;
        }
        /// <summary>
        /// Same open sequence as the read dialog: close first so PortName can change, then one stop
        /// bit, no parity, and DTR and RTS on. A failed open shows a localized message and returns
        /// with the buttons untouched. Otherwise the buttons stay disabled through the blocking
        /// writeHandle, and DoEvents handles pending messages before they are re-enabled.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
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
                
                return;
            }

            button1.Enabled = false;
            button2.Enabled = false;
            parentForm.sp_DataReceiveClear();
            this.writeHandle();
            Application.DoEvents();
            button1.Enabled = true;
            button2.Enabled = true;

        }

        /// <summary>
        /// i is the device address of the next block, rxLen the bytes left to write (0x330 = 816,
        /// or 51 blocks of 16), and iKey a random byte from 0 to 254 for this run. The switch has
        /// no default, so state must stay within 0 to 3, and the loop ends only through one of the
        /// returns.
        /// </summary>
        private void writeHandle()
        {
            byte[] data = new byte[50];
            int i = 0, rxLen = 0x330, blockSize = 16;

            Random random = new Random();
            int iKey = random.Next(0, 0xff);

            while (true)
            {
                switch (Form4.state)
                {
                    case 0:
                        {
                            parentForm.sp_SendData(parentForm.HandshakeData, parentForm.HandshakeData.Length);
                            parentForm.sp_DataReceive(1);
                            Form4.handshakeTimes++;

                            if (parentForm.sp_IsEqual(parentForm.receivedData, "A", 0, 1) && parentForm.receiveLen == 1)
                            {
                                Form4.state = 1;
                                parentForm.receiveLen = 0;
                                Form4.handshakeTimes = 0;
                                i = 0;
                                this.progressBar1.Value += this.progressBar1.Step;
                            }
                            else if (Form4.handshakeTimes == 3)
                            {
                                Form4.handshakeTimes = 0;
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
                            break;
                        }
                    case 1:
                        {
                            parentForm.sp_SendByte(77);
                            parentForm.sp_SendByte((byte)iKey);
                            parentForm.sp_DataReceive(0x10);
                            // The expected echo is written as iKey ^ 0xff, which for keys 0 to 254
                            // equals the byte complement used by the read dialog: 0x3A gives 0xC5.
                            // Byte 14 must match the owner's modelIndex.
                            if ((parentForm.receiveLen != 0x10) || (parentForm.receivedData[14] != parentForm.modelIndex || (parentForm.receivedData[15] != ((iKey ^ 0xff)))))
                            {
                                Form4.state = 0;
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
                            Form4.state = 2;
                            parentForm.receiveLen = 0;
                            this.progressBar1.Value += this.progressBar1.Step;
                            break;
                        }
                    case 2:
                        {
                            // The six masked bytes are built as in the read dialog. Each password
                            // byte from programData at addrDebugData + 0x20 is XORed with the key
                            // shifted left by its position plus one, cut to eight bits; key 0x3A
                            // masks byte 2 with 0xD0, since 0x3A << 3 = 0x1D0. changePwd must have
                            // at least six elements, or the indexing throws.
                            byte[] password = new byte[parentForm.changePwd.Length];
                            parentForm.sp_DataAppend(password, 0, parentForm.programData, parentForm.addrDebugData + 0x20, password.Length);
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
                                Form4.state = 3;
                                parentForm.receiveLen = 0;
                                this.progressBar1.Value += this.progressBar1.Step;
                            }
                            else
                            {
                                Form4.state = 0;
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
                            // Write frame: command 0x57, address low and high bytes, length 16,
                            // the 16 bytes of programData at i from offset 4, and their checksum
                            // at index 20. That is 21 bytes of the 50-byte buffer.
                            data[0] = 0x57;
                            data[1] = (byte)(i & 0xff);
                            data[2] = (byte)((i >> 8) & 0xff);
                            data[3] = (byte)blockSize;
                            parentForm.sp_DataAppend(data, 4, parentForm.programData, i, blockSize);
                            data[blockSize + 4] = parentForm.getCheckSum(data, 4, blockSize);

                            parentForm.sp_SendData(data, (blockSize + 5));
                            // Progress, address and byte count advance as soon as the frame is
                            // sent, before the reply is checked. Any reply other than a single "A"
                            // ends the run in the else branch below.
                            this.progressBar1.Value += this.progressBar1.Step;
                            i += blockSize;
                            // Reaching addrPassword jumps to addrSpecialCode, so that range is
                            // skipped. rxLen still counts down by 16, so a full run sends 51
                            // blocks.
                            if (i == parentForm.addrPassword)
                                i = parentForm.addrSpecialCode;
                            rxLen -= blockSize;
                            parentForm.sp_DataReceive(1);
                            if (parentForm.sp_IsEqual(parentForm.receivedData, "A", 0, 1) && parentForm.receiveLen == 1)
                            {
                                parentForm.receiveLen = 0;
                                // Finishing starts only once the 51st block has its "A". Before
                                // that, the break below moves on to the next block.
                                if (rxLen == 0)
                                {
                                    // With isChangePwd set, command 83 and the whole changePwd
                                    // array must get an "A" before the closing command 69, which
                                    // must get "E". A missing "A" or "E" on either path falls
                                    // through to the connection-interrupted block after the
                                    // if/else.
                                    if (parentForm.isChangePwd)// 如果要修改密码
                                    {
                                        parentForm.sp_SendByte(83); //S
                                        parentForm.sp_SendData(parentForm.changePwd, parentForm.changePwd.Length);

                                        parentForm.sp_DataReceive(1);
                                        if (parentForm.sp_IsEqual(parentForm.receivedData, "A", 0, 1) && parentForm.receiveLen == 1)
                                        {
                                            parentForm.receiveLen = 0;
                                            parentForm.sp_SendByte(69);
                                            parentForm.sp_DataReceive(1);
                                            if (parentForm.sp_IsEqual(parentForm.receivedData, "E", 0, 1) && parentForm.receiveLen == 1)
                                            {
                                                Form4.state = 0;
                                                this.progressBar1.Value = 0;
                                                try
                                                {

                                                    parentForm.sp.Close();

                                                }
                                                catch (Exception)
                                                { }
                                                if (parentForm.isEnglish)
                                                {
                                                    MessageBox.Show("Writting Complete！", "Notice");
                                                }
                                                else
                                                {
                                                    MessageBox.Show("写入成功！", "提示");
                                                }
                                                
                                                return;
                                            }
                                        }
                                    }
                                    else// 如果不重新写密码
                                    {

                                        parentForm.sp_SendByte(69);
                                        parentForm.sp_DataReceive(1);
                                        if (parentForm.sp_IsEqual(parentForm.receivedData, "E", 0, 1) && parentForm.receiveLen == 1)
                                        {
                                            Form4.state = 0;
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
                                                MessageBox.Show("Writting Complete！", "Notice");
                                            }
                                            else
                                            {
                                                MessageBox.Show("写入成功！", "提示");
                                            }
                                            
                                            return;
                                        }
                                    }


                                    Form4.state = 0;
                                    parentForm.receiveLen = 0;
                                    this.progressBar1.Value = 0;
                                    // Here the message is shown before the port is closed, so the
                                    // port stays open while the box is up.
                                    if (parentForm.isEnglish)
                                    {
                                        MessageBox.Show("Connection interrupted！", "Error");
                                    }
                                    else
                                    {
                                        MessageBox.Show("连接中断！", "错误提示");
                                    }

                                    try
                                    {

                                        parentForm.sp.Close();
                                    }
                                    catch (Exception)
                                    { }
                                    return;
                                }
                            }
                            else
                            {
                                // A missing or wrong block reply lands here.
                                Form4.state = 0;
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
                            break;
                        }
                }
            }
        }
        /// <summary>
        /// Cancel closes the shared port if it is still open, then closes the dialog.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            if (parentForm.sp.IsOpen)
                parentForm.sp.Close();
            this.Close();
        }

        private void Form4_Load(object sender, EventArgs e)
        {
            if (parentForm.isEnglish)
            {
                this.Text = "Write";
                button1.Text = "Write";
                button2.Text = "Cancel";
            }
            else
            {
                this.Text = "写入信息到对讲机";
                button1.Text = "写频";
                button2.Text = "取消";
            }
            // Integer division plus 4, for example sizeTotalData 100 gives 6 + 4 = 10. This
            // replaces the designer's Maximum of 38.
            this.progressBar1.Maximum = parentForm.sizeTotalData / 0x10 + 4;
        }

        private Form1 parentForm;
        private IContainer components;
        private Button button1;
        private Button button2;
        private ProgressBar progressBar1;
        /// <summary>
        /// Static, so shared by every Form4; each return from writeHandle leaves state at 0, so a
        /// new write begins with the handshake.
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
        /// Designer layout. Enter triggers Write through AcceptButton, and Step 1 is the amount
        /// each progress increment adds.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form4));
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
            this.button1.Text = "写频";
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
            // Form4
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
            this.Name = "Form4";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "写入信息到对讲机";
            this.Load += new System.EventHandler(this.Form4_Load);
            this.ResumeLayout(false);

        }
    }
}
