using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using _D200;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// One test a job, through Form1 and its dialogs against the stand-in radio that
    /// stubs/radio.sh starts (RADIO_PORT is its port, RADIO_IMAGE the file it saves its memory to).
    /// </summary>
    public class JobTests
    {
        private static readonly string port = Environment.GetEnvironmentVariable("RADIO_PORT");
        private static readonly string image = Environment.GetEnvironmentVariable("RADIO_IMAGE");

        private static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>Runs act while a timer reads and closes each form that match picks.</summary>
        private static List<string> Closing(Func<Form, bool> match, Func<Form, string> read, Action act)
        {
            List<string> seen = new List<string>();
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
                if (form != null)
                {
                    seen.Add(read(form));
                    form.Close();
                }
            };
            timer.Start();
            act();
            timer.Stop();
            return seen;
        }

        /// <summary>Clicks a button of a shown dialog and returns the message boxes it showed.</summary>
        private static List<string> Click(Form dialog, string button)
        {
            return Closing(f => f.GetType().Name == "MessageBoxForm", f => Field<string>(f, "msgbox_text"),
                () => Field<Button>(dialog, button).PerformClick());
        }

        private static Form1 NewForm1()
        {
            Form1 form1 = new Form1();
            form1.selSerialName = port;
            return form1;
        }

        private static List<string> Run(Form dialog)
        {
            dialog.Show();
            List<string> messages = Click(dialog, "button1");
            dialog.Close();
            return messages;
        }

        [Fact]
        public void PortDialogStoresTheChosenPort()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove("ÿ COM ÿ");
            config.Save(ConfigurationSaveMode.Full);
            Form1 form1 = new Form1();
            Form2 form2 = new Form2(form1);
            form2.Show();
            Field<ComboBox>(form2, "cbSerialName").SelectedItem = port;
            Assert.Empty(Click(form2, "btnOpenSreial"));
            Assert.Equal(port, form1.selSerialName);
            Assert.Equal(port, ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["ÿ COM ÿ"].Value);

            form2 = new Form2(form1);
            form2.Show();
            Field<ComboBox>(form2, "cbSerialName").SelectedIndex = -1;
            Assert.Equal(new[] { "打开串口失败！" }, Click(form2, "btnOpenSreial"));
        }

        [Fact]
        public void ReadFillsProgramDataFromTheRadio()
        {
            Form1 form1 = NewForm1();
            // Everything but the stored password (which the radio checks) is set apart from what
            // the radio holds, so that only a read can make the two equal.
            for (int i = 0; i < form1.sizeTotalData; i++)
                if (i < form1.addrDebugData + 32 || i >= form1.addrDebugData + 38)
                    form1.programData[i] = 0xA5;

            Assert.Equal(new[] { "读取成功！" }, Run(new Form3(form1)));
            byte[] radio = File.ReadAllBytes(image);
            DataGridView grid = Field<DataGridView>(form1, "dataGridView1");
            for (int i = 0; i < form1.sizeTotalData; i++)
            {
                bool skipped = i >= form1.addrPassword && i < form1.addrSpecialCode;
                Assert.Equal(skipped ? (byte)0xA5 : radio[i], form1.programData[i]);
                Assert.Equal(form1.programData[i].ToString("X2"), grid.Rows[i / 16].Cells[i % 16 + 1].Value);
            }
            Assert.Equal(radio[form1.addrDebugData + 144 + 14], form1.modelIndex);
            Assert.Equal(radio[form1.addrDebugData + 144 + 13], form1.freqBandIndex);
        }

        [Fact]
        public void WriteSendsProgramDataAndTheNewPassword()
        {
            Form1 form1 = NewForm1();
            Assert.Equal(new[] { "读取成功！" }, Run(new Form3(form1)));
            DataGridView grid = Field<DataGridView>(form1, "dataGridView1");
            byte edited = (byte)(form1.programData[0x12] + 1);
            grid.Rows[1].Cells[3].Value = edited.ToString("x2");
            grid.Rows[1].Cells[4].Value = "ZZ";
            Assert.Equal(form1.programData[0x13].ToString("X2"), grid.Rows[1].Cells[4].Value);

            Assert.Equal(new[] { "写入成功！" }, Run(new Form4(form1)));
            Assert.Equal(edited, File.ReadAllBytes(image)[0x12]);

            // A new password, then the old one back so that the other tests still get in.
            byte[] old = form1.programData.Skip(form1.addrDebugData + 32).Take(6).ToArray();
            Field<TextBox>(form1, "txtNewPwd").Text = "123456";
            Field<CheckBox>(form1, "chkChangePwd").Checked = true;
            Assert.Equal(new[] { "写入成功！" }, Run(new Form4(form1)));
            Assert.Equal("123456", Encoding.ASCII.GetString(File.ReadAllBytes(image), form1.addrDebugData + 32, 6));

            Encoding.ASCII.GetBytes("123456", 0, 6, form1.programData, form1.addrDebugData + 32);
            Array.Copy(old, form1.changePwd, 6);
            Assert.Equal(new[] { "写入成功！" }, Run(new Form4(form1)));
            Assert.Equal(old, File.ReadAllBytes(image).Skip(form1.addrDebugData + 32).Take(6));
        }

        [Fact]
        public void LanguageItemSwitchesTheDialogsToEnglish()
        {
            Form1 form1 = new Form1();
            Field<ToolStripMenuItem>(form1, "menuLanguage").PerformClick();
            List<string> titles = Closing(f => f.Modal, f => f.Text, () =>
            {
                foreach (string item in new[] { "menuPort", "menuRead", "menuWrite" })
                    Field<ToolStripMenuItem>(form1, item).PerformClick();
            });
            Assert.Equal(new[] { "Port Select", "Read", "Write" }, titles);
        }

        [Theory]
        [InlineData(typeof(Form3))]
        [InlineData(typeof(Form4))]
        public void ReadAndWriteStopWhenTheRadioRefuses(Type dialog)
        {
            Form1 form1 = NewForm1();
            form1.isEnglish = true;
            form1.HandshakeData = new byte[] { 1, 2, 3 };
            Assert.Equal(new[] { "Handshake failed！" }, Run((Form)Activator.CreateInstance(dialog, form1)));

            form1 = NewForm1();
            form1.isEnglish = true;
            form1.modelIndex = 7;
            Assert.Equal(new[] { "Model is wrong！" }, Run((Form)Activator.CreateInstance(dialog, form1)));

            form1 = NewForm1();
            form1.isEnglish = true;
            form1.programData[form1.addrDebugData + 32] = 0x39;
            Assert.Equal(new[] { "Password mistake！" }, Run((Form)Activator.CreateInstance(dialog, form1)));
        }
    }
}
