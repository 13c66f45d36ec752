/*
 * Stands in for the Windows API Code Pack's task dialog, which NuGet here does not serve: only the
 * members that dotsplit calls. Show builds a plain modal Windows Forms dialog from them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
	public enum TaskDialogStandardIcon
	{
		None,
		/// <summary>
		/// The Code Pack also has Warning, Error and Shield icons and gives Information a different
		/// value.
		/// </summary>
		Information
	}

	[Flags]
	public enum TaskDialogStandardButtons
	{
		None = 0,
		/// <summary>
		/// The Code Pack also has Ok, Yes, No, Cancel and Retry flags and gives Close a different
		/// bit.
		/// </summary>
		Close = 1
	}

	public class TaskDialogCommandLink
	{
		public TaskDialogCommandLink(string name, string text)
		{
			Name = name;
			Text = text;
		}

		public string Name { get; private set; }
		public string Text { get; private set; }

		public event EventHandler Click;

		internal void RaiseClick()
		{
			var click = Click;
			if (click != null)
			{
				click(this, EventArgs.Empty);
			}
		}
	}

	public class TaskDialog
	{
		private readonly List<TaskDialogCommandLink> controls = new List<TaskDialogCommandLink>();

		public bool Cancelable { get; set; }
		public IntPtr OwnerWindowHandle { get; set; }
		public string Caption { get; set; }
		public string InstructionText { get; set; }
		public string Text { get; set; }
		public TaskDialogStandardIcon Icon { get; set; }
		public TaskDialogStandardButtons StandardButtons { get; set; }
		public string FooterText { get; set; }
		public TaskDialogStandardIcon FooterIcon { get; set; }
		public bool DetailsExpanded { get; set; }
		public string DetailsExpandedText { get; set; }
		public string DetailsExpandedLabel { get; set; }
		public string DetailsCollapsedLabel { get; set; }

		public IList<TaskDialogCommandLink> Controls
		{
			get { return controls; }
		}

		public void Show()
		{
			using (var form = new Form())
			{
				form.Text = Caption;
				form.FormBorderStyle = FormBorderStyle.FixedDialog;
				form.MinimizeBox = form.MaximizeBox = false;
				form.ShowInTaskbar = false;
				form.StartPosition = FormStartPosition.CenterParent;
				form.AutoSize = true;
				form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
				var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
				form.Controls.Add(panel);

				AddLine(panel, Icon, InstructionText, true);
				AddLine(panel, TaskDialogStandardIcon.None, Text, false);
				foreach (var link in controls)
				{
					var button = new Button { Name = link.Name, Text = link.Text, AutoSize = true };
					button.Click += (sender, e) => link.RaiseClick();
					panel.Controls.Add(button);
				}
				if (!string.IsNullOrEmpty(DetailsExpandedText))
				{
					var details = new Label { Text = DetailsExpandedText, AutoSize = true, Visible = DetailsExpanded };
					var toggle = new Button { Text = DetailsExpanded ? DetailsExpandedLabel : DetailsCollapsedLabel, AutoSize = true };
					toggle.Click += (sender, e) =>
					{
						details.Visible = !details.Visible;
						toggle.Text = details.Visible ? DetailsExpandedLabel : DetailsCollapsedLabel;
					};
					panel.Controls.Add(toggle);
					panel.Controls.Add(details);
				}
				if ((StandardButtons & TaskDialogStandardButtons.Close) != 0)
				{
					panel.Controls.Add(new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true });
				}
				AddLine(panel, FooterIcon, FooterText, false);
				if (Cancelable)
				{
					form.KeyPreview = true;
					form.KeyDown += (sender, e) =>
					{
						if (e.KeyCode == Keys.Escape)
						{
							form.Close();
						}
					};
				}

				// Show returns nothing in this stub, unlike the Code Pack, whose Show returns a
				// TaskDialogResult that tells how the dialog was closed.
				form.ShowDialog(new Owner(OwnerWindowHandle));
			}
		}

		private static void AddLine(Control panel, TaskDialogStandardIcon icon, string text, bool bold)
		{
			if (string.IsNullOrEmpty(text))
			{
				return;
			}
			var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
			if (icon == TaskDialogStandardIcon.Information)
			{
				line.Controls.Add(new PictureBox { Image = SystemIcons.Information.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize });
			}
			var label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(420, 0) };
			if (bold)
			{
				label.Font = new Font(label.Font, FontStyle.Bold);
			}
			line.Controls.Add(label);
			panel.Controls.Add(line);
		}

		private class Owner : IWin32Window
		{
			public Owner(IntPtr handle)
			{
				Handle = handle;
			}

			public IntPtr Handle { get; private set; }
		}
	}
}
