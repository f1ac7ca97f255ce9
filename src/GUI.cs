/*
 * Builds a fixed-size dialog for updating the boot animation and boot text and for enabling
 * testsigning. Each path label's TextChanged handler validates its path through Module1, stores
 * the result in a good flag with a yes or no icon, and calls updateOptions, which decides whether
 * Go is enabled and where focus goes. Go disables the inputs and starts UpdateThread on a worker
 * thread. Progress reports and the final EndUpdate are marshaled back with Invoke. While the
 * progress bar is visible, the form refuses to close.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Resources;
using System.Reflection;

using Win7BootUpdater.BCD;

namespace Win7BootUpdater
{
	public class GUI : Form
	{
		/// <summary>
		/// Controls are laid out top to bottom, with y holding the top of the next row. If any step
		/// throws, the finally block disposes the half-built form before the exception propagates.
		/// </summary>
		public GUI()
		{
			Label dummyLabel = null;

			bool allok = false;
			try
			{
				ResourceManager r = new ResourceManager("Win7BootUpdater.Icons", Assembly.GetExecutingAssembly());
				yes =  r.GetObject("yes") as Image;
				no =  r.GetObject("no") as Image;

				animGood = false;
				bootresGood = false;
				winloadGood = false;

				//N. B. Do NOT use this.AutoScaleMode = AutoScaleMode.Font;
				//N. B. Do NOT use this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);

				this.SuspendLayout();

				// The Animation group

				int y = 12;

				// createGroupBox gives the group's checkbox this tab index and the group the next
				// one. Tabs therefore run 0-1 for Animation, 2-3 for Text, then 4, 5 and 6.
				groupAnim = createGroupBox("Animation", new Point(12, y), 0, this);

				createButPicLblTip(6, 16+3, "Select bootres.dll", 0,
					new EventHandler(butBres_Click), new EventHandler(lblBres_TextChanged),
					groupAnim, ref butBres, ref imgBres, ref lblBres, ref tipBres);
				createButPicLblTip(6, imgBres.Bottom+6, "Select Animation", 1,
						new EventHandler(butAnim_Click), new EventHandler(lblAnim_TextChanged),
						groupAnim, ref butAnim, ref imgAnim, ref lblAnim, ref tipAnim);

				// Each group's height follows its last row plus 6px, and the next row's y is
				// derived from it.
				groupAnim.Height = imgAnim.Bottom + 6;

				y = groupAnim.Bottom+6;

				// The Text group

				groupText = createGroupBox("Text", new Point(12, y), 2, this);

				createButPicLblTip(6, 16+3, "Select winload.exe", 0,
					new EventHandler(butWinload_Click), new EventHandler(lblWinload_TextChanged),
					groupText, ref butWinload, ref imgWinload, ref lblWinload, ref tipWinload);

				dummyLabel = createLabel("Message:", new Point(6, imgWinload.Bottom+6+2), groupText);
				txtMsg = createTextBox(Module1.DefaultBootMessage(), new Point(dummyLabel.Right+6, imgWinload.Bottom+6), 200, 1, groupText);
				dummyLabel = createLabel("Copyright:", new Point(6, txtMsg.Bottom+6+2), groupText);
				txtCopyright = createTextBox("© Microsoft Corporation", new Point(dummyLabel.Right+6, txtMsg.Bottom+6), 200, 1, groupText);

				txtCopyright.MaxLength = 23;

				groupText.Height = txtCopyright.Bottom + 6;

				y = groupText.Bottom+6;

				checkTS = createCheckBox("Enable testsigning for:",
					new Point(12, y+2), 4, 
					new EventHandler(checkTS_CheckStateChanged), this);

				comboTS = (ComboBox) setBasic(new ComboBox(), null,
											  new Point(145,y),
											  new Size(437,21), 5,
											  this);

				comboTS.DropDownStyle = ComboBoxStyle.DropDownList;
				comboTS.Enabled = false;

				// On older systems the testsigning checkbox stays disabled, so comboTS can't be
				// enabled through it.
				checkTS.Enabled = Module1.IsWindowsVistaOrNewer();

				y = comboTS.Bottom+6;

				butGo = createButton("Go!", new Point(12, y), 6,
									 new EventHandler(butGo_Click), this);
				butGo.Enabled = false;

				// Go ends at 12+110=122, so the bar starts at 128 and is 594-128-12 = 454 wide,
				// leaving 12px at the right edge.
				progress = (ProgressBar) setBasic(new ProgressBar(), null,
												  new Point(butGo.Right+6, y+1),
												  new Size(594-(butGo.Right+6)-12, 21), -1,
												  this);
				progress.Visible = false;
				// Progress.Changed may fire on the worker thread; progressChanged handles that by
				// invoking onto the UI thread.
				Progress.Changed += new Progress.Handler(progressChanged);

				this.AcceptButton = butGo;
				this.ClientSize = new Size(594, butGo.Bottom + 12);
				this.FormBorderStyle = FormBorderStyle.FixedDialog;
				this.MaximizeBox = false;

				this.Text = "Windows 7 Boot Animation Updater";
				this.Closing += new CancelEventHandler(form_Closing);
				this.Icon = r.GetObject("app") as Icon;

				this.ResumeLayout();

				// One file dialog serves both file buttons, and each click sets its own filter
				// first.
				openFile = new OpenFileDialog();
				openFile.RestoreDirectory = true;

				openFolder = new SelectFolderDialog();

				openFolder.Description = "Select the folder that contains the animation. " +
					"It must be a full activity.bmp or 105 frames in PNG, BMP, GIF, or TIF (each 200x200px)";
				openFolder.ShowNewFolderButton = false;

				// Setting these labels fires their TextChanged handlers, which validate the
				// default system paths and call updateOptions. That call needs butGo and checkTS,
				// so these lines must come after every control exists. lblAnim is never set here,
				// so animGood stays false and Go starts disabled.
				lblBres.Text	= Environment.GetFolderPath(Environment.SpecialFolder.System) +
								  @"\bootres.dll";
				lblWinload.Text	= Environment.GetFolderPath(Environment.SpecialFolder.System) +
								  @"\winload.exe";
				if(Module1.IsWindowsVistaOrNewer())
				{
					comboTS.Items.AddRange(Module1.GetEntriesForCombo());
					comboTS.SelectedIndex = 0;
				}
				else
				{
					// On older systems a single message entry fills the list, so index 0 exists.
					comboTS.Items.Add(Module1.GetMessage(82, ""));
					comboTS.SelectedIndex = 0;
				}
				allok = true;
			}
			finally
			{
				if(!allok)
				{
					Dispose();
				}
			}
		}

		/// <summary>
		/// The sender's Tag is its group, which is enabled to match the box; options are rechecked
		/// only when that actually changes.
		/// </summary>
		private void groupCheck(object sender, EventArgs e)
		{
			CheckBox cb = null;
			GroupBox enableSet = null;

			cb = (CheckBox) sender;
			enableSet = (GroupBox) cb.Tag;

			if(enableSet.Enabled != cb.Checked)
			{
				enableSet.Enabled = cb.Checked;
				updateOptions();
			}
		}

		private static bool groupIsChecked(GroupBox g)
		{
			return  ((CheckBox) g.Tag).Checked;
		}

		private static void groupDisable(GroupBox g)
		{
			CheckBox cb = null;
			
			cb = (CheckBox) g.Tag;
			cb.Enabled = false;
			g.Enabled = false;
		}

		/// <summary>
		/// Restores the checkbox but enables the group only if the box is checked, so an unchecked
		/// group stays greyed after an update.
		/// </summary>
		private static void groupReEnable(GroupBox g)
		{
			CheckBox cb = null;
			
			cb = (CheckBox) g.Tag;
			cb.Enabled = true;
			g.Enabled = cb.Checked;
		}

		/// <summary>
		/// A size equal to useAutoSize turns on AutoSize, and a negative tab leaves TabIndex as is.
		/// The control is added to parent and returned so callers can cast it.
		/// </summary>
		private Control setBasic(Control c, string text, Point loc, Size sz, int tab, Control parent)
		{
			c.Text = text;
			c.Location = loc;
			if(sz.Equals(useAutoSize))
			{
				c.AutoSize = true;
			}
			else
			{
				c.Size = sz;
			}

			if(tab >= 0)
			{
				c.TabIndex = tab;
			}

			parent.Controls.Add(c);
			return c;
		}

		private Label createLabel(string text, Point loc, Control parent)
		{
			Label l;

			l = (Label) setBasic(new Label(), text, loc, useAutoSize, -1, parent);

			return l;
		}

		private Button createButton(string text, Point loc, int tab, EventHandler click, Control parent)
		{
			Button b = null;

			b = (Button) setBasic(new Button(), text, loc, new Size(110,23), tab, parent);
			b.UseVisualStyleBackColor = true;
			b.Click += click;

			return b;
		}

		private CheckBox createCheckBox(string text, Point loc, int tab, EventHandler check, Control parent)
		{
			CheckBox cb = null;

			cb = (CheckBox) setBasic(new CheckBox(), text, loc, useAutoSize, tab, parent);
			cb.UseVisualStyleBackColor = true;
			cb.CheckStateChanged += check;

			return cb;
		}

		private TextBox createTextBox(string text, Point loc, int width, int tab, Control parent)
		{
			TextBox t;

			t = (TextBox) setBasic(new TextBox(), text, loc, new Size(width,20), tab, parent);

			return t;
		}

		private PictureBox createPicture(Point loc, Control parent)
		{
			PictureBox p;

			p = (PictureBox) setBasic(new PictureBox(), null, loc, new Size(30,30), -1, parent);

			return p;
		}

		private GroupBox createGroupBox(string text, Point loc, int tab, Control parent)
		{
			GroupBox g = null;
			CheckBox cb = null;

			// The checkbox shares the group's caption and sits 9px right of the group's left edge,
			// on its top edge.
			cb = createCheckBox(text, new Point(loc.X+9, loc.Y), tab, new EventHandler(groupCheck), parent);

			g = (GroupBox) setBasic(new GroupBox(), text, loc, new Size(600-10-20,100), tab+1, parent);

			cb.Tag = g;
			g.Tag = cb;

			// The Tag links must be set first, because setting Checked fires groupCheck, which
			// reads Tag. The new group is already enabled, so groupCheck sees no change and skips
			// updateOptions, which would otherwise run before groupAnim and butGo are assigned.
			cb.Checked = true;

			return g;
		}

		private void createButPicLblTip(int left, int top, string text, int tab, 
			EventHandler click, EventHandler txt, Control parent, 
			ref Button b, ref PictureBox p, ref Label l, ref Label t)
		{
			// The button sits 4px lower to line up with the 30px picture. Only l, the path label,
			// gets the TextChanged handler; t holds the check message 15px below.
			b = createButton(text, new Point(left, top+4), tab, click, parent);
			p = createPicture(new Point(b.Right+6, top), parent);
			l = createLabel("", new Point(p.Right+6,top), parent);
			t = createLabel("", new Point(p.Right+6,top+15), parent);

			l.TextChanged += txt;
		}

		/// <summary>
		/// Any error code of zero or below counts as good; GetMessage(error, def) fills the tip
		/// label, and the flag and icon are set before the buttons are recomputed.
		/// </summary>
		private void updateOptions(ref bool good, int error, string def,
			PictureBox i,  Label t)
		{
			bool newGood;

			newGood = (error <= 0);
			t.Text = Module1.GetMessage(error, def);
			good = newGood;

			i.Image = newGood ? yes : no;

			updateOptions();
		}

		/// <summary>
		/// Go needs good inputs in every checked group and at least one selected action. For
		/// example, with Animation checked, bootres good and no folder chosen yet, the first clause
		/// is false. Go stays disabled, and focus moves to the first failing input, the animation
		/// button.
		/// </summary>
		private void updateOptions()
		{
			bool checkAnim;
			bool checkText;

			checkAnim = groupIsChecked(groupAnim);
			checkText = groupIsChecked(groupText);

			butGo.Enabled =	(
				(bootresGood && animGood) ||
				!checkAnim
				) &&
				(
				(winloadGood || !checkText)
				)
				&& (
				checkAnim || checkText || checkTS.Checked
				);

			if(!bootresGood && checkAnim)
			{
				butBres.Focus();
			}
			else if(!animGood && checkAnim)
			{
				butAnim.Focus();
			}
			else if(!winloadGood && checkText)
			{
				butWinload.Focus();
			}
			else
			{
				butGo.Focus();
			}
		}

		private void butBres_Click(object sender, EventArgs e)
		{
			openFile.Filter = "bootres.dll|*.dll|All files|*.*";
			if(openFile.ShowDialog(this) == DialogResult.OK)
			{
				lblBres.Text = openFile.FileName;
			}
		}

		private void butAnim_Click(object sender, EventArgs e)
		{
			if(openFolder.ShowDialog(this) == DialogResult.OK)
			{
				lblAnim.Text = openFolder.SelectedPath;
			}
		}

		private void butWinload_Click(object sender, EventArgs e)
		{
			openFile.Filter = "winload.exe|*.exe|All files|*.*";
			if(openFile.ShowDialog(this) == DialogResult.OK)
			{
				lblWinload.Text = openFile.FileName;
			}
		}

		private void lblBres_TextChanged(object sender, EventArgs e)
		{
			updateOptions(ref bootresGood, Module1.CheckBresPath(lblBres.Text), "The file is bootres.dll",
				imgBres, tipBres);
		}

		private void lblAnim_TextChanged(object sender, EventArgs e)
		{
			updateOptions(ref animGood, Module1.CheckAnimPath(lblAnim.Text), "The path is for an animation",
				imgAnim, tipAnim);
		}

		private void lblWinload_TextChanged(object sender, EventArgs e)
		{
			updateOptions(ref winloadGood, Module1.CheckWinloadPath(lblWinload.Text), "The file is winload.exe",
				imgWinload, tipWinload);
		}

		private void checkTS_CheckStateChanged(object sender, EventArgs e)
		{
			comboTS.Enabled = checkTS.Checked;
			updateOptions();
		}

		/// <summary>
		/// Inputs are disabled before the worker starts, so the control values UpdateThread reads
		/// stay fixed. The visible bar also makes form_Closing cancel closing.
		/// </summary>
		private void butGo_Click(object sender, EventArgs e)
		{
			Thread t = null;
			
			groupDisable(groupAnim);
			groupDisable(groupText);

			checkTS.Enabled = false;
			comboTS.Enabled = false;

			butGo.Enabled = false;
			progress.Visible = true;
			progress.Value = 0;
			this.UseWaitCursor = true;

			t = new Thread(new ThreadStart(UpdateThread));
			t.Start();
		}

		private void form_Closing(object sender, CancelEventArgs e)
		{
			if(progress.Visible)
			{
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Invoke blocks the worker until the UI thread has applied the values.
		/// </summary>
		private void progressChanged(int cur, int max)
		{
			if(progress.InvokeRequired)
			{
				this.Invoke(new Progress.Handler(progressChanged), new object [] {cur, max});
			}
			else
			{
				progress.Value = cur;
				progress.Maximum = max;
			}
		}

		/// <summary>
		/// Runs on the worker thread, after Progress is sized from the selected actions. Each
		/// unselected action reports 0, and a failed testsigning step reports 0x51. The testsigning
		/// step is counted here with one Progress.Increment.
		/// </summary>
		private void UpdateThread()
		{
			bool checkAnim, checkText, checkTestsign;
			int bresError, winloadError, testsignError;

			checkAnim = groupIsChecked(groupAnim);
			checkText = groupIsChecked(groupText);
			checkTestsign = checkTS.Checked;

			Progress.Init(Module1.CountSteps(checkAnim, checkText, checkTestsign));

			bresError = checkAnim ? Module1.StartUpdateBres(lblBres.Text, lblAnim.Text, true) : 0;
			winloadError = checkText ? Module1.StartUpdateWinload(lblWinload.Text, txtMsg.Text, txtCopyright.Text, true) : 0;
			testsignError = checkTestsign ? (((Entry) comboTS.SelectedItem).EnableTestSigning() ? 0 : 0x51) : 0;

			if(checkTestsign)
			{
				Progress.Increment();
			}

			EndUpdate(bresError, winloadError, testsignError);
		}

		private delegate void EndUpdateDelegate(int bootresError, int winloadError, int testsignError);

		/// <summary>
		/// When called from the worker, it re-invokes itself on the UI thread and returns. Each
		/// selected action adds one line, success or failure; the trimmed text is empty only when
		/// nothing was selected.
		/// </summary>
		private void EndUpdate(int bootresError, int winloadError, int testsignError)
		{
			string message = null;

			if(this.InvokeRequired)
			{
				this.Invoke(new EndUpdateDelegate(EndUpdate), new object [] {bootresError, winloadError, testsignError});
			}
			else
			{
				bool checkAnim, checkText, checkTestsign;
		
				checkAnim = groupIsChecked(groupAnim);
				checkText = groupIsChecked(groupText);
				checkTestsign = checkTS.Checked;

				message = "";
				if(checkAnim)
				{
					string txt;
					if(bootresError == 0)
					{
						txt = "Successfully updated animation!\n";
					}
					else
					{
						txt = "Failed to update animation: " + Module1.GetMessage(bootresError, null) + "\n";
					}
					message += txt;
				}

				if(checkText)
				{
					string txt;
					if(winloadError == 0)
					{
						txt = "Successfully updated text!\n";
					}
					else
					{
						txt = "Failed to update text: " + Module1.GetMessage(winloadError, null) + "\n";
					}
					message += txt;
				}

				if(checkTestsign)
				{
					string txt;
					if(testsignError == 0)
					{
						txt = "Successfully enabled test-signing!\n";
					}
					else
					{
						txt = "Failed to enable test-signing: " + Module1.GetMessage(testsignError, null) + "\n";
					}
					message += txt;
				}

				message = message.Trim();
				if(message == "")
				{
					message = "You must do at least one of: updating animation, updating text, or enabling test-signing";
				}

				MessageBox.Show(this, message, "Windows 7 Boot Update Results", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		
				groupReEnable(groupAnim);
				groupReEnable(groupText);

				// The combo is refilled from fresh entries, and the old selection is restored by
				// index rather than by item.
				checkTS.Enabled = Module1.IsWindowsVistaOrNewer();
				if(Module1.IsWindowsVistaOrNewer())
				{
					comboTS.Enabled = checkTS.Checked;
					int sel = comboTS.SelectedIndex;
					comboTS.Items.Clear();
					comboTS.Items.AddRange(Module1.GetEntriesForCombo());
					comboTS.SelectedIndex = sel;
				}

				butGo.Enabled = true;
				progress.Visible = false;
				this.UseWaitCursor = false;
			}
		}

		/// <summary>
		/// ReleaseResources runs inside try, so base.Dispose still runs if it throws.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				try
				{
					ReleaseResources();
				}
				finally
				{
					base.Dispose( disposing );
				}
			}
			else
			{
				base.Dispose( disposing );
			}
		}

		private void ReleaseResources()
		{
			// Nothing to release
		}

		static GUI()
		{
			// setBasic reads the (0,0) size as a request for AutoSize.
			useAutoSize = new Size(0,0);
			bottomRightAnchor = AnchorStyles.Bottom | AnchorStyles.Right;
		}

		private static Size useAutoSize;
		private static AnchorStyles bottomRightAnchor;

		/// <summary>
		/// Validation results of the three path labels, read by updateOptions.
		/// </summary>
		private bool animGood, bootresGood, winloadGood;
		private Image yes, no;

		private OpenFileDialog		 openFile;
		private SelectFolderDialog openFolder;
		private GroupBox groupAnim;
		private Button butAnim;
		private Button butBres;
		private Label lblAnim;
		private Label lblBres;
		private Label tipAnim;
		private Label tipBres;
		private PictureBox imgAnim;
		private PictureBox imgBres;
		private GroupBox groupText;
		private Button butWinload;
		private Label lblWinload;
		private Label tipWinload;
		private PictureBox imgWinload;
		private TextBox txtMsg;
		private TextBox txtCopyright;
		private CheckBox checkTS;
		private ComboBox comboTS;
		private Button butGo;
		private ProgressBar progress;
	}
}
