/*
 * Drives the TrackLog device library from a small window where each button runs one device
 * operation. Clear Log, Set Device Status and Read Device Status call the library synchronously
 * inside their click handlers, disable their own button meanwhile and report the outcome in
 * labelStatus. Reading the log works differently: Read Log gets a read handle, starts the read and
 * a 500 ms UI timer whose ticks poll progress until the library reports an end, then exports a
 * CSV. Cancel can stop the read early. The reading flag, the handle and the timer fields are
 * shared by these three handlers.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using TrackLogLibrary;

namespace TrackLogExample
{
    public class TrackLogExampleForm : Form
    {
        private Button btnReadLog;
        private Button btnClearLog;
        private Button btnSetDeviceStatus;
        private Button btnReadDeviceStatus;
        private Label labelStatus;
        private ProgressBar readProgress;
        private Button btnCancel;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// True from a Read Log click until the read ends or is cancelled; the tick handler and
        /// Cancel both check it before using the read handle.
        /// </summary>
        private bool m_bReadingLog;
        /// <summary>
        /// Set on each Read Log click and reused for progress polling, CSV export and stopReadLog.
        /// </summary>
        private int m_nReadLogHdl;
        /// <summary>
        /// Recreated on every Read Log click; Read Log stays disabled until the read ends or is
        /// cancelled, so only one of these timers polls at a time.
        /// </summary>
        private System.Windows.Forms.Timer m_tmReadLog;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnReadLog = new System.Windows.Forms.Button();
            this.btnClearLog = new System.Windows.Forms.Button();
            this.btnSetDeviceStatus = new System.Windows.Forms.Button();
            this.btnReadDeviceStatus = new System.Windows.Forms.Button();
            this.labelStatus = new System.Windows.Forms.Label();
            this.readProgress = new System.Windows.Forms.ProgressBar();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnReadLog
            // 
            this.btnReadLog.Location = new System.Drawing.Point(12, 12);
            this.btnReadLog.Name = "btnReadLog";
            this.btnReadLog.Size = new System.Drawing.Size(122, 23);
            this.btnReadLog.TabIndex = 2;
            this.btnReadLog.Text = "Read Log";
            this.btnReadLog.UseVisualStyleBackColor = true;
            this.btnReadLog.Click += new System.EventHandler(this.btnReadLog_Click);
            // 
            // btnClearLog
            // 
            this.btnClearLog.Location = new System.Drawing.Point(12, 41);
            this.btnClearLog.Name = "btnClearLog";
            this.btnClearLog.Size = new System.Drawing.Size(122, 23);
            this.btnClearLog.TabIndex = 3;
            this.btnClearLog.Text = "Clear Log";
            this.btnClearLog.UseVisualStyleBackColor = true;
            this.btnClearLog.Click += new System.EventHandler(this.btnClearLog_Click);
            // 
            // btnSetDeviceStatus
            // 
            this.btnSetDeviceStatus.Location = new System.Drawing.Point(12, 70);
            this.btnSetDeviceStatus.Name = "btnSetDeviceStatus";
            this.btnSetDeviceStatus.Size = new System.Drawing.Size(122, 23);
            this.btnSetDeviceStatus.TabIndex = 4;
            this.btnSetDeviceStatus.Text = "Set Device Status";
            this.btnSetDeviceStatus.UseVisualStyleBackColor = true;
            this.btnSetDeviceStatus.Click += new System.EventHandler(this.btnSetDeviceStatus_Click);
            // 
            // btnReadDeviceStatus
            // 
            this.btnReadDeviceStatus.Location = new System.Drawing.Point(12, 99);
            this.btnReadDeviceStatus.Name = "btnReadDeviceStatus";
            this.btnReadDeviceStatus.Size = new System.Drawing.Size(122, 23);
            this.btnReadDeviceStatus.TabIndex = 5;
            this.btnReadDeviceStatus.Text = "Read Device Status";
            this.btnReadDeviceStatus.UseVisualStyleBackColor = true;
            this.btnReadDeviceStatus.Click += new System.EventHandler(this.btnReadDeviceStatus_Click);
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.labelStatus.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.labelStatus.Location = new System.Drawing.Point(12, 197);
            this.labelStatus.MinimumSize = new System.Drawing.Size(200, 20);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(200, 20);
            this.labelStatus.TabIndex = 7;
            this.labelStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // readProgress
            // 
            this.readProgress.Location = new System.Drawing.Point(12, 171);
            this.readProgress.Name = "readProgress";
            this.readProgress.Size = new System.Drawing.Size(135, 23);
            this.readProgress.TabIndex = 8;
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(153, 171);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(59, 23);
            this.btnCancel.TabIndex = 9;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // TrackLogExampleForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(310, 226);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.readProgress);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.btnReadDeviceStatus);
            this.Controls.Add(this.btnSetDeviceStatus);
            this.Controls.Add(this.btnClearLog);
            this.Controls.Add(this.btnReadLog);
            this.Name = "TrackLogExampleForm";
            this.Text = "TrackLog Example";
            this.Load += new System.EventHandler(this.TrackLogExampleForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public TrackLogExampleForm()
        {
            InitializeComponent();
        }

        private void btnReadLog_Click(object sender, EventArgs e)
        {
            // The form enters read mode before any library call: the bar starts at 0 of 100 and
            // Read Log can't be clicked again.
            m_bReadingLog = true;
            readProgress.Visible = true;
            readProgress.Minimum = 0;
            readProgress.Maximum = 100;
            readProgress.Value = 0;
            labelStatus.Text = "ReadLog Starting...";
            btnReadLog.Enabled = false;
            btnCancel.Visible = true;
            
            // Passes -1 as the port argument, as the other device actions do.
            m_nReadLogHdl = TrackLogAPI.getReadLogHandle(-1);
            TrackLogAPI.startReadLog(m_nReadLogHdl);

            // A UI timer polls progress on the UI thread, so the tick handler can touch controls
            // directly; the download itself runs inside the library between startReadLog and the
            // final progress call. The form's components dispose of the timer if it is closed
            // mid-read, and Cancel stops it.
            m_tmReadLog = new System.Windows.Forms.Timer(components);
            m_tmReadLog.Interval = 500;
            m_tmReadLog.Tick += new EventHandler(ReadLogTimer);
            m_tmReadLog.Start();
        }

        private void ReadLogTimer(object obj, EventArgs ea)
        {
            System.Windows.Forms.Timer tm = (System.Windows.Forms.Timer)obj;

            // Cancel and the end of the read dispose the timer; should a tick still come after the
            // flag is cleared, it stops the timer instead of polling an ended read.
            if (m_bReadingLog == false)
            {
                tm.Stop();
                return;
            }

            // Both outputs start at 0 and are filled by getReadLogProgress through ref.
            int progress = 0;
            int errorno = 0;
            int ret = TrackLogAPI.getReadLogProgress(m_nReadLogHdl, ref progress, ref errorno);
            // A return of 0 means the read is still running; any other return ends it, and errorno
            // then separates success from failure. A running read that reports a nonzero errorno
            // changes nothing here and is polled again on the next tick.
            if (ret == 0)
            {
                if (errorno == 0)
                {
                    // ProgressBar.Value throws outside Minimum to Maximum, so this depends on
                    // progress staying within the 0 to 100 set when the read started.
                    readProgress.Value = progress;
                    labelStatus.Text = "ReadLog Progress: " + progress.ToString() + "%";
                }
            }
            else
            {
                // The finished read's timer is stopped and disposed; the next Read Log click
                // creates a fresh one.
                tm.Stop();
                tm.Dispose();
                if (errorno == 0)
                {
                    labelStatus.Text = "ReadLog Finished.";

                    string outputfile = @"C:\tmp\TrackLog.csv";
                    // The export takes the offset in minutes: 8 hours × 60 = 480.
                    int nlocaltimeshift = 8 * 60;	// UTC+8

                    // Export runs only after a successful read, on the same handle; a failed export
                    // replaces the finished status with its error number.
                    int exported = TrackLogAPI.exportCSV(m_nReadLogHdl, outputfile, nlocaltimeshift, ref errorno);
                    // Failure is a result of 0 or less or any nonzero errorno, so a nonzero error
                    // fails the export even when the result is positive.
                    if (exported <= 0 || errorno != 0)
                        labelStatus.Text = "ExportCSV Failed! Error No: " + errorno.ToString();
                }
                else
                {
                    // On a failed read the status shows the library's English message text instead
                    // of a bare error number.
                    labelStatus.Text = TrackLogAPI.getErrorMsg2(errorno, (int)TrackLogAPI.LANG_E.L_ENGLISH);
                }

                // These resets run after both outcomes and return the form to its idle layout.
                readProgress.Visible = false;
                m_bReadingLog = false;
                btnCancel.Visible = false;
                btnReadLog.Enabled = true;
            }
        }

        private void btnClearLog_Click(object sender, EventArgs e)
        {
            // The button stays disabled for the blocking call and is re-enabled afterwards on
            // every path.
            btnClearLog.Enabled = false;

            int errorno = 0;
            int ret = TrackLogAPI.clearDeviceLog(-1, ref errorno);
            // Success needs both a positive return and errorno 0; otherwise errorno is shown, so a
            // return of 0 with errorno 0 reads "Error No: 0".
            if (ret > 0 && errorno == 0)
                labelStatus.Text = "ClearLog Finished.";
            else
                labelStatus.Text = "ClearLog Failed! Error No: " + errorno.ToString();

            btnClearLog.Enabled = true;
        }

        private void btnSetDeviceStatus_Click(object sender, EventArgs e)
        {
            btnSetDeviceStatus.Enabled = false;

            int errorno = 0;
            // The config handle is filled from the device first; the setters below then change
            // selected fields on it before writeConfigToDevice sends it back.
            int cfghdl = TrackLogAPI.getConfigHandle(-1);
            int ret = TrackLogAPI.readConfigFromDevice(cfghdl, ref errorno);

            if (ret > 0 && errorno == 0)
            {
                // Minimum time 0, distance 0 and speed 3, in the units the status dialog labels
                // them with (seconds, meters, km/h); when memory is full, the device is set to
                // overwrite.
                TrackLogAPI.setDeviceLogModeMinTime(cfghdl, 0);
                TrackLogAPI.setDeviceLogModeMinDist(cfghdl, 0);
                TrackLogAPI.setDevideLogModeMinSpeed(cfghdl, 3);
                TrackLogAPI.setDeviceFullMode(cfghdl, (int)TrackLogAPI.DeviceFullMode_E.FULL_OVERWRITE);
                TrackLogAPI.setDeviceIDName(cfghdl, "test");
                TrackLogAPI.setHDOP(cfghdl, true);
                TrackLogAPI.setNSAT(cfghdl, true);
                TrackLogAPI.setBuzzer(cfghdl, false);

                // errorno is reused; it is still 0 here because the read check above passed.
                ret = TrackLogAPI.writeConfigToDevice(cfghdl, ref errorno);
                if (ret > 0 && errorno == 0)
                    labelStatus.Text = "SetDeviceStatus Finished.";
                else
                    labelStatus.Text = "SetDeviceStatus Failed! Error No: " + errorno.ToString();
            }
            else
            {
                labelStatus.Text = "Connect To Device Failed! Error No: " + errorno.ToString();
            }

            btnSetDeviceStatus.Enabled = true;
        }

        private void btnReadDeviceStatus_Click(object sender, EventArgs e)
        {
            btnReadDeviceStatus.Enabled = false;

            int errorno = 0;
            // Same read-then-check sequence as Set Device Status; the getters below run only when
            // the read succeeded.
            int cfghdl = TrackLogAPI.getConfigHandle(-1);
            int ret = TrackLogAPI.readConfigFromDevice(cfghdl, ref errorno);

            if (ret > 0 && errorno == 0)
            {
		        int  minTime = TrackLogAPI.getDeviceLogModeMinTime(cfghdl);
		        int  minDist = TrackLogAPI.getDeviceLogModeMinDist(cfghdl);
		        int  minSpeed = TrackLogAPI.getDevideLogModeMinSpeed(cfghdl);
                bool bUTC = TrackLogAPI.getUTC(cfghdl);
                bool bBuzz = TrackLogAPI.getBuzzer(cfghdl);
		        int  fullmode = TrackLogAPI.getDeviceFullMode(cfghdl);
                // Only FULL_STOP (0) shows as Stop; 1 and any other value show as Overwrite.
                string strfull = fullmode == (int)TrackLogAPI.DeviceFullMode_E.FULL_STOP ? "Stop" : "Overwrite";
		        int  memusage = TrackLogAPI.getDeviceMemUsage(cfghdl);
		        string strIDName = TrackLogAPI.getDeviceIDName2(cfghdl);

                // The two Booleans are turned into text by string concatenation, so they appear as
                // True or False.
                string strmsg = "Device Name: " + strIDName
                    + "\nMemory Usage: " + memusage + "%"
                    + "\nFull Mode: " + strfull
                    + "\nLog Min Time: " + minTime + " sec"
                    + "\nLog Min Distance: " + minDist + " meter"
                    + "\nLog Min Speed: " + minSpeed + " km/h"
                    + "\nBuzzer: " + bBuzz
                    + "\nUTC: " + bUTC;
                System.Windows.Forms.MessageBox.Show(strmsg, "Read Device Status", MessageBoxButtons.OK, MessageBoxIcon.Information);
                labelStatus.Text = "ReadDeviceStatus Finished.";
            }
            else
            {
                labelStatus.Text = "ReadDeviceStatus Failed! Error No: " + errorno.ToString();
            }

            btnReadDeviceStatus.Enabled = true;
        }

        private void TrackLogExampleForm_Load(object sender, EventArgs e)
        {
            m_bReadingLog = false;
            readProgress.Visible = false;
            btnCancel.Visible = false;

            // The license text is passed when the form loads, before any button can reach the
            // library.
            TrackLogAPI.setLicenseTxt("dorleNix Tech Library for demo purpose, will expire shortly");
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Ignores clicks when no read is active, for example after a tick has already ended
            // the read.
            if (m_bReadingLog == false)
                return;

            labelStatus.Text = "Stopping ReadLog...";
            // Refresh paints the label at once, because the rest of this handler blocks the UI
            // thread and no paint message would be handled until it returns.
            labelStatus.Refresh();

            // The library read is stopped before the timer is disposed and the flag cleared; a
            // tick already queued then finds the flag false and stops its timer.
            TrackLogAPI.stopReadLog(m_nReadLogHdl);
            m_tmReadLog.Dispose();
            m_bReadingLog = false;
            btnCancel.Visible = false;
            readProgress.Visible = false;
            labelStatus.Text = "ReadLog Stopped!";
            // Blocks the UI thread for 5000 ms before Read Log is enabled again; the form neither
            // repaints nor responds to input during this pause.
            System.Threading.Thread.Sleep(5000);
            btnReadLog.Enabled = true;
        }
    }
}
