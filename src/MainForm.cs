using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SDF2SegY
{
    /// <summary>
    /// The main window: picks a Klein SDF file and the SEG-Y file to write, then converts one
    /// into the other, one trace per ping (the port and starboard LF pair).
    /// </summary>
    class MainForm : Form
    {
        private Button convertButton;
        private CheckBox swapBytesCheckBox;
        private ProgressBar progressBar;
        private Label statusLabel;


        public MainForm()
        {
            this.Text = "SDF2SegY";
            this.ClientSize = new Size(440, 110);

            this.convertButton = new Button();
            this.convertButton.Text = "Convert...";
            this.convertButton.Location = new Point(12, 12);
            this.convertButton.Size = new Size(90, 25);
            this.convertButton.Click += new EventHandler(this.ConvertButton_Click);

            // Standard SEG-Y is big-endian, so the bytes are swapped unless the user says otherwise.
            this.swapBytesCheckBox = new CheckBox();
            this.swapBytesCheckBox.Text = "Swap bytes (big-endian SEG-Y)";
            this.swapBytesCheckBox.Location = new Point(120, 14);
            this.swapBytesCheckBox.Size = new Size(300, 22);
            this.swapBytesCheckBox.Checked = true;

            this.progressBar = new ProgressBar();
            this.progressBar.Location = new Point(12, 48);
            this.progressBar.Size = new Size(416, 20);

            this.statusLabel = new Label();
            this.statusLabel.Location = new Point(12, 78);
            this.statusLabel.Size = new Size(416, 22);

            this.Controls.AddRange(new Control[] { this.convertButton, this.swapBytesCheckBox, this.progressBar, this.statusLabel });
        }


        private void ConvertButton_Click(object sender, EventArgs e)
        {
            OpenFileDialog openDialog = new OpenFileDialog();
            openDialog.Filter = "Klein SDF files (*.sdf)|*.sdf|All files (*.*)|*.*";
            if (openDialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.Filter = "SEG-Y files (*.sgy)|*.sgy|All files (*.*)|*.*";
            saveDialog.InitialDirectory = Path.GetDirectoryName(openDialog.FileName);
            saveDialog.FileName = Path.GetFileNameWithoutExtension(openDialog.FileName) + ".sgy";
            if (saveDialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            long traces = ConvertFile(openDialog.FileName, saveDialog.FileName, this.swapBytesCheckBox.Checked);
            if (traces == 0)
            {
                this.statusLabel.Text = string.Format("{0} holds no LF side-scan data; nothing written", openDialog.FileName);
            }
            else
            {
                this.statusLabel.Text = string.Format("{0} pings written to {1}", traces, saveDialog.FileName);
            }
        }


        /// <summary>
        /// Converts the SDF file to SEG-Y in the call order that SegYFileWriter asks for and
        /// returns the number of traces written. A file without LF side-scan data (not SDF, or
        /// without the LF pair) gives 0 and no SEG-Y file.
        /// </summary>
        internal long ConvertFile(string sdfFileName, string segyFileName, bool swapBytes)
        {
            // The constructor reads the first ping.
            KleinSDFfile sdfFile = new KleinSDFfile(sdfFileName);
            if (sdfFile.GetNumberOfSamplesPerTrace() == 0)
            {
                sdfFile.CloseFile();
                return 0;
            }

            // One trace holds the LF pair: port, then starboard.
            SegYFileWriter segyFile = new SegYFileWriter(segyFileName, 2 * sdfFile.GetNumberOfSamplesPerTrace(), sdfFile.samplingFrequency);
            segyFile.PopulateFileHeader(swapBytes, sdfFileName, Application.ProductName, Application.ProductVersion);
            segyFile.WriteFileHeader();

            long traces = 0;
            while (true)
            {
                segyFile.PopulateTraceHeader(swapBytes, sdfFile.pingNumber, 1, sdfFile.range, sdfFile.altitude, sdfFile.depth,
                    sdfFile.sssLatitude, sdfFile.sssLongitude, sdfFile.pingTime, sdfFile.heading, sdfFile.pitch, sdfFile.roll, sdfFile.soundVel);
                segyFile.AddPortChannelDataToTraceBuffer(swapBytes, sdfFile.portLF);
                segyFile.AddStbdChannelDataToTraceBuffer(swapBytes, sdfFile.stbdLF);
                segyFile.WriteTraceHeader();
                segyFile.WriteTraceData();
                ++traces;

                this.progressBar.Value = (int)(100 * sdfFile.GetCurrentFilePositionBytes() / sdfFile.GetFilesSizeBytes());
                this.progressBar.Refresh();

                // END_OF_FILE is set once no ping follows the one just written, or once a ping fails to read.
                if (sdfFile.END_OF_FILE)
                {
                    break;
                }
                sdfFile.ReadNextPing();
            }

            segyFile.CloseFile();
            sdfFile.CloseFile();
            return traces;
        }
    }
}
