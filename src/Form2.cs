/*
 * Dialog that lists the machine's serial port names, lets the user pick one and tests it with the
 * owning Form1's port settings. Load sets the captions from the owner's isEnglish flag and fills
 * the list. The OK click writes the choice into the owner's selSerialName, its port object and its
 * app config, then opens and closes the port. The dialog holds no serial state of its own and
 * works only on the Form1 passed to the constructor.
 */
namespace _D200
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO.Ports;
    using System.Windows.Forms;

    public class Form2 : Form
    {
        private Button btnOpenSreial;
        private Button button1;
        private ComboBox cbSerialName;
        private IContainer components;
        private Label label1;
        private Form1 parentForm;

        public Form2(Form1 parentForm)
        {
            InitializeComponent();
            this.parentForm = parentForm;
        }

        /// <summary>
        /// The name is stored and saved to config before the test open, so it is kept even if the
        /// open fails. With nothing selected, SelectedItem is null and ToString throws, which ends
        /// in the same failure message.
        /// </summary>
        private void btnOpenSreial_Click(object sender, EventArgs e)
        {
            try
            {
                if (parentForm.sp.IsOpen)
                    parentForm.sp.Close();

                parentForm.selSerialName = cbSerialName.SelectedItem.ToString();
                parentForm.sp.PortName = parentForm.selSerialName;
                //程序变更数据更新
                parentForm.UpdateAppConfig("ÿ COM ÿ", parentForm.selSerialName);
                parentForm.sp.BaudRate = parentForm.baudRate;
                parentForm.sp.StopBits = StopBits.One;
                parentForm.sp.Parity = Parity.None;
                parentForm.sp.DtrEnable = true;
                parentForm.sp.RtsEnable = true;

                // Opening and at once closing only proves the port can be opened; on success the
                // dialog closes and the port is left closed.
                parentForm.sp.Open();
                parentForm.sp.Close();
                this.Close();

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
            }

        }

        private void button1_Click(object sender, EventArgs e)
        {

            this.Close();
        }
        private void Form2_Load(object sender, EventArgs e)
        {
            if (parentForm.isEnglish)
            {
                this.Text = "Port Select";
                label1.Text = "Name";

                // The English label is moved 22 pixels right, to x = 65 instead of 43.
                label1.Location = new Point(43+ 22, 32);

                btnOpenSreial.Text = "OK";
                button1.Text = "Cancel";
            }
            else
            {
                this.Text = "通讯端口选择";
                label1.Text = "串口名称";
                label1.Location = new Point(43, 32);
                btnOpenSreial.Text = "确认";
                button1.Text = "取消";
            }
            string[] str = SerialPort.GetPortNames();
            foreach (string s in str)            
            {
                cbSerialName.Items.Add(s);
            }
            // The stored name is shown only when some port exists; on a DropDownList, setting Text
            // picks the matching entry when the list has one.
            if (str.Length != 0)
                cbSerialName.Text = parentForm.selSerialName;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form2));
            this.label1 = new System.Windows.Forms.Label();
            this.cbSerialName = new System.Windows.Forms.ComboBox();
            this.btnOpenSreial = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(28, 32);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(69, 20);
            this.label1.TabIndex = 0;
            this.label1.Text = "串口名称";
            // 
            // cbSerialName
            // 
            this.cbSerialName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbSerialName.FormattingEnabled = true;
            this.cbSerialName.Location = new System.Drawing.Point(109, 28);
            this.cbSerialName.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.cbSerialName.Name = "cbSerialName";
            this.cbSerialName.Size = new System.Drawing.Size(136, 28);
            this.cbSerialName.TabIndex = 2;
            // 
            // btnOpenSreial
            // 
            this.btnOpenSreial.Location = new System.Drawing.Point(45, 88);
            this.btnOpenSreial.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnOpenSreial.Name = "btnOpenSreial";
            this.btnOpenSreial.Size = new System.Drawing.Size(84, 33);
            this.btnOpenSreial.TabIndex = 4;
            this.btnOpenSreial.Text = "确认";
            this.btnOpenSreial.UseVisualStyleBackColor = true;
            this.btnOpenSreial.Click += new System.EventHandler(this.btnOpenSreial_Click);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(161, 88);
            this.button1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(84, 33);
            this.button1.TabIndex = 5;
            this.button1.Text = "取消";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // Form2
            // 
            this.AcceptButton = this.btnOpenSreial;
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(305, 149);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.btnOpenSreial);
            this.Controls.Add(this.cbSerialName);
            this.Controls.Add(this.label1);
            this.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form2";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "通讯端口选择";
            this.Load += new System.EventHandler(this.Form2_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
