/*
 * Splits one file into numbered parts and writes a batch script that joins them back together. The
 * source file comes from a browse dialog or from a drag-and-drop, and the destination from a
 * folder dialog or, if left blank, the source's own directory. The part size is typed as a number
 * with an optional kB/MB/GB unit, which GetPartSize turns into bytes. Split checks the request,
 * asks before overwriting existing parts, and then copies the data on a BackgroundWorker. The
 * result is shown in a TaskDialog or a MessageBox. Known sizes, the selected index and the last
 * output directory live in Properties.Settings.Default, which is saved only in Window_Closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

using Microsoft.WindowsAPICodePack.Dialogs;

using forms = System.Windows.Forms;


namespace dotsplit
{
	/// <summary>
	/// Interaction logic for dotsplit.xaml
	/// </summary>
	public partial class Window1 : Window
	{
		/// <summary>
		/// Set in OnLoaded and read by DisplaySplitResult to choose a TaskDialog over a plain
		/// MessageBox.
		/// </summary>
		private bool IsVistaCompatible = false;

		public Window1()
		{
			InitializeComponent();
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			var os = System.Environment.OSVersion;
			// OS major version 6 or higher takes the TaskDialog path.
			if (os.Version.Major >= 6)
			{
				this.IsVistaCompatible = true;
			}

			FillComboBox();

			// The saved index is restored only if it lies within the size list, so a shortened
			// list leaves nothing selected. The index refers to the sorted order FillComboBox
			// produces.
			if (Properties.Settings.Default.SelectedSizeIndex < Properties.Settings.Default.PartSizes.Count
				&& Properties.Settings.Default.SelectedSizeIndex > -1)
			{
				PartSize.SelectedIndex = Properties.Settings.Default.SelectedSizeIndex;
			}
		}

		public void OnBrowseFileClick(object sender, RoutedEventArgs e)
		{
			using (var ofd = new forms.OpenFileDialog())
			{
				ofd.Filter = "Všechny soubory|*.*";
				ofd.FilterIndex = 1;
				ofd.RestoreDirectory = true;
				if (ofd.ShowDialog() == forms.DialogResult.OK)
				{
					SourceFile.Text = ofd.FileName;
				}
			}
		}

		public void OnBrowseDirectoryClick(object sender, RoutedEventArgs e)
		{
			using (var fbd = new forms.FolderBrowserDialog())
			{
				// The last output directory is reused only if it is non-blank and still exists;
				// otherwise the stale value is cleared so it is not offered again.
				if (Properties.Settings.Default.LastOutputDirectory.Trim().Length > 0 &&
					Directory.Exists(Properties.Settings.Default.LastOutputDirectory.Trim()))
				{
					fbd.SelectedPath = Properties.Settings.Default.LastOutputDirectory.Trim();
				}
				else
				{
					Properties.Settings.Default.LastOutputDirectory = string.Empty;
				}

				if (fbd.ShowDialog() == forms.DialogResult.OK)
				{
					DestinationDirectory.Text = fbd.SelectedPath;
					Properties.Settings.Default.LastOutputDirectory = fbd.SelectedPath;
				}
			}
		}

		/// <summary>
		/// The copy effect is accepted only when exactly one existing file is dragged; anything
		/// else leaves the event unhandled.
		/// </summary>
		private void SourceFilePreviewDrag(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{ 
				// Note that you can have more than one file.
				string[] files = e.Data.GetData(DataFormats.FileDrop, true) as string[];

				// Assuming you have one file that you care about, pass it off to whatever
				// handling code you have defined.
				if (files.Length == 1 && File.Exists(files[0]))
				{
					e.Effects = DragDropEffects.Copy;
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// Uses the same single-existing-file rule as SourceFilePreviewDrag, so the drop fills the
		/// source box only in the case the preview accepted.
		/// </summary>
		private void SourceFileDrop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				// Note that you can have more than one file.
				string[] files = e.Data.GetData(DataFormats.FileDrop, true) as string[];

				// Assuming you have one file that you care about, pass it off to whatever
				// handling code you have defined.
				if (files.Length == 1 && File.Exists(files[0]))
				{
					SourceFile.Text = files[0];
				}
			}
		}

		/// <summary>
		/// Checks the source file, then the destination, then the part size, showing a message and
		/// stopping at the first failure. A blank destination is allowed and later resolves to the
		/// source's directory.
		/// </summary>
		public void OnSplitFileClick(object sender, RoutedEventArgs e)
		{
			if (SourceFile.Text.Trim().Length == 0)
			{
				MessageBox.Show("Zadejte jméno zdrojového souboru.", this.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}
			if (!File.Exists(SourceFile.Text.Trim()))
			{
				MessageBox.Show("Zadejte jméno platného souboru.", this.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}
			if (DestinationDirectory.Text.Trim().Length > 0 && !Directory.Exists(DestinationDirectory.Text.Trim()))
			{
				MessageBox.Show("Zadejte jméno platného adresáře.", this.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			string partSizeValue;
			string multiplier;
			var partSize = GetPartSize(PartSize.Text, out partSizeValue, out multiplier);
			if (partSize != null)
			{
				// The minimum is 204800 bytes, and "200 kB" passes exactly. Split's copy loop
				// reads 200 kB chunks and depends on a part never being smaller than one chunk.
				if (partSize.Value < 200 * 1024)
				{
					MessageBox.Show("Nejmenší povolená velikost části je 200 kB.", this.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
					return;
				}

				try
				{
					// The text is normalised through a double, so "2.50 mb" with a "." separator
					// is stored as "2.5 MB". If the conversion fails, the size list is left as it
					// was, but the split still goes ahead.
					var sv = Convert.ToDouble(partSizeValue).ToString();
					if (multiplier.Length > 0)
					{
						sv += " " + multiplier;
					}
					// Only sizes not already in the list are added. FillComboBox re-sorts the
					// list, so the new entry's position is found by matching its text.
					if (!Properties.Settings.Default.PartSizes.Contains(sv))
					{
						Properties.Settings.Default.PartSizes.Add(sv);
						FillComboBox();
						for (int i = 0; i < PartSize.Items.Count; i++)
						{
							if (PartSize.Items[i].ToString() == sv)
							{
								PartSize.SelectedIndex = i;
								Properties.Settings.Default.SelectedSizeIndex = i;
								break;
							}
						}
					}
				}
				catch (FormatException)
				{
				}

				string destination;
				if (DestinationDirectory.Text.Trim().Length == 0)
				{
					destination = System.IO.Path.GetDirectoryName(SourceFile.Text.Trim());

				}
				else
				{
					destination = DestinationDirectory.Text.Trim();
				}

				this.Split(SourceFile.Text.Trim(), destination, GetPartSize(PartSize.Text));
			}
			else
			{
				MessageBox.Show("Zadejte velikost výsledných souborů ve formátu:" + Environment.NewLine + "reálné číslo [kB|MB|GB].", this.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				PartSize.Focus();
			}
		}

		/// <summary>
		/// Overload that discards the number text and unit; FillComboBox uses it to sort and
		/// OnSplitFileClick uses it to pass the size.
		/// </summary>
		private long? GetPartSize(string SizeValue)
		{
			string size;
			string mult;
			return GetPartSize(SizeValue, out size, out mult);
		}

		/// <summary>
		/// Matches digits with an optional current-culture decimal part, optional whitespace and an
		/// optional kb/mb/gb unit in any case. The separator is escaped, so it is matched
		/// literally. Units fall through the cases, so "1.5 GB" gives 1.5×1024×1024×1024 =
		/// 1610612736 bytes. A number without a unit is taken as bytes and leaves Multiplier empty.
		/// </summary>
		private long? GetPartSize(string SizeValue, out string FileSize, out string Multiplier)
		{
			FileSize = Multiplier = string.Empty;

			var nfi = NumberFormatInfo.CurrentInfo;
			var pattern = @"^(?<size>\d+(\" + nfi.NumberDecimalSeparator + @"\d*)?)\s*(?<multiplier>(kb|mb|gb)?)$";
			var r = new Regex(pattern, RegexOptions.IgnoreCase);
			Match m = r.Match(SizeValue);
			if (m.Success)
			{
				try
				{
					var size = Convert.ToDouble(m.Groups["size"].Value);
					FileSize = m.Groups["size"].Value;
					switch (m.Groups["multiplier"].Value.ToLower())
					{
						case "gb":
							size *= 1024;
							// Only the first case reached sets the unit label, so a "gb" input
							// keeps "GB" after falling through.
							if (Multiplier.Length == 0)
							{
								Multiplier = "GB";
							}
							goto case "mb";
						case "mb":
							size *= 1024;
							if (Multiplier.Length == 0)
							{
								Multiplier = "MB";
							}
							goto case "kb";
						case "kb":
							size *= 1024;
							if (Multiplier.Length == 0)
							{
								Multiplier = "kB";
							}
							break;
					}
					// Convert.ToInt64 rounds any fractional byte count.
					return Convert.ToInt64(size);
				}
				catch (Exception e)
				{
					// A conversion error is shown to the user, and the method then returns null as
					// for text that does not match.
					MessageBox.Show(e.Message);
				}
			}

			return null;
		}

		/// <summary>
		/// Settings changed by the other handlers are written to disk only here, when the window
		/// closes.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (PartSize.SelectedIndex > -1)
			{
				Properties.Settings.Default.SelectedSizeIndex = PartSize.SelectedIndex;
			}
			Properties.Settings.Default.Save();
		}

		private void OnComboRemoveClick(object sender, RoutedEventArgs e)
		{
			// The button's Tag holds the size text of the entry it removes; an empty Tag does
			// nothing.
			var size = (sender as Button).Tag.ToString();
			if (size.Length == 0)
			{
				return;
			}

			// Only the first matching item is removed, from both the combo box and the stored
			// list.
			for (int i = 0; i < PartSize.Items.Count; i++)
			{
				if (PartSize.Items[i].ToString() == size)
				{
					PartSize.Items.RemoveAt(i);
					Properties.Settings.Default.PartSizes.Remove(size);
					break;
				}
			}
		}

		private void FillComboBox()
		{
			PartSize.Items.Clear();

			// Sizes are ordered by their byte value; text that no longer parses sorts as 0.
			var orderedSizes = from string st in Properties.Settings.Default.PartSizes orderby GetPartSize(st).GetValueOrDefault() select st;
			foreach (var item in orderedSizes)
			{
				PartSize.Items.Add(item);
			}

		}

		/// <summary>
		/// Rejects files that are not larger than one part. The part count is the ceiling of length
		/// ÷ size, so 1000000 bytes with 204800-byte parts gives 4.88, which becomes 5. More than
		/// 100 parts needs confirmation, and existing part files are checked before the worker
		/// starts.
		/// </summary>
		private void Split(string SourceFile, string DestinationDirectory, long? part_size)
		{
			try
			{
				var finfo = new System.IO.FileInfo(SourceFile);
				if (finfo.Length <= part_size.GetValueOrDefault())
				{
					MessageBox.Show("Soubor není větší, než požadovaná velikost.", this.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
					return;
				}
				var parts_number = System.Math.Ceiling(finfo.Length / (double)part_size.GetValueOrDefault());
				if (parts_number > 100)
				{
					if (MessageBox.Show("Soubor bude rozdělen na " + parts_number.ToString() + " částí. Chcete pokračovat?", this.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
						return;
				}

				if (!CheckFilesOverwrite(SourceFile, DestinationDirectory, (int)parts_number))
				{
					return;
				}

				var param = new BackgroundWorkerParameters();
				param.SourceFileInfo = finfo;
				param.DestinationDirectory = DestinationDirectory;
				param.PartSize = part_size.GetValueOrDefault();

				var bw = new BackgroundWorker();
				bw.WorkerReportsProgress = true;
				// This handler runs after DoWork. It re-enables the button and shows either the
				// error or the split summary.
				bw.RunWorkerCompleted += (obj, args) =>
					{
						this.SplitFile.IsEnabled = true;
						if (args.Error != null)
						{
							MessageBox.Show(this, args.Error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
						}
						else if (args.Result != null)
						{
							var result = args.Result as BackgroundWorkerResult;
							DisplaySplitResult(result.SourceFile, result.DestinationDirectory, result.CreatedParts, result.CmdFile);
						}
					};
				bw.ProgressChanged += (obj, args) =>
					{
						if (SplitProgress.Value != args.ProgressPercentage)
						{
							SplitProgress.Value = args.ProgressPercentage;
						}
					};
				// Copies the file in 200 kB chunks. Because a part holds at least one chunk, a
				// chunk can cross at most one part boundary. For example, with 300 kB parts the
				// second chunk writes 100 kB to .000 and the remaining 100 kB to a new .001.
				bw.DoWork += (obj, args) =>
					{
						var param_local = args.Argument as BackgroundWorkerParameters;
						var worker = obj as BackgroundWorker;

						worker.ReportProgress(0);
						var x = 0;
						var filename = System.IO.Path.GetFileNameWithoutExtension(param_local.SourceFileInfo.FullName);
						var createdFiles = new List<string>();
						FileStream ifs = null;
						FileStream ofs = null;
						try
						{
							ifs = param_local.SourceFileInfo.OpenRead();
							// Part names are the source name without its extension plus a
							// three-digit counter (.000, .001, …).
							var new_file = string.Format("{0}.{1:000}", filename, x++);
							createdFiles.Add(new_file);
							ofs = new FileStream(System.IO.Path.Combine(param_local.DestinationDirectory, new_file), FileMode.Create, FileAccess.Write);
							byte[] bytes = new byte[200 * 1024];
							long total_read = 0;
							while (total_read < ifs.Length)
							{
								var read = ifs.Read(bytes, 0, bytes.Length);
								// A chunk that would push the current part past PartSize is split
								// at the boundary. If the part is already exactly full, to_write
								// is 0 and the whole chunk goes to the new part.
								if (ofs.Length + read > param_local.PartSize)
								{
									var to_write = (int)(param_local.PartSize - ofs.Length);
									ofs.Write(bytes, 0, to_write);
									ofs.Close();

									new_file = string.Format("{0}.{1:000}", filename, x++);
									createdFiles.Add(new_file);
									ofs = new FileStream(System.IO.Path.Combine(param_local.DestinationDirectory, new_file), FileMode.Create, FileAccess.Write);
									ofs.Write(bytes, to_write, read - to_write);
								}
								else
								{
									ofs.Write(bytes, 0, read);
								}
								total_read += read;
								// Computed in long arithmetic before the cast, so the
								// multiplication by 100 cannot overflow an int.
								var percenteges = (int)(total_read * 100 / ifs.Length);
								worker.ReportProgress(percenteges);
							}

							new_file = string.Format("{0}.cmd", filename);
							// The script is written in the current culture's OEM code page so that
							// the console shows accented text correctly. Its echo lines use caret
							// escaping because the names there are unquoted.
							int cp = System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
							using (var sw = new System.IO.StreamWriter(System.IO.Path.Combine(param_local.DestinationDirectory, new_file), false, Encoding.GetEncoding(cp)))
							{
								sw.WriteLine("@echo off");
								sw.WriteLine("echo Obnovení souboru '" + EscapeBatchText(param_local.SourceFileInfo.Name, false) + "'.");
								sw.WriteLine("echo Pro úspěšné obnovení musí být v adresáři '%cd%' soubory:");
								sw.WriteLine("echo '" + EscapeBatchText(createdFiles[0], false) + "'");
								sw.WriteLine("echo ...");
								sw.WriteLine("echo '" + EscapeBatchText(createdFiles[createdFiles.Count - 1], false) + "'");
								sw.WriteLine("echo !! Pokud je ve stejném adresáři soubor '" + EscapeBatchText(param_local.SourceFileInfo.Name, false) + "' bude přepsán. !!");
								sw.WriteLine("echo Stiskněte Ctrl + C pro přerušení obnovy souboru nebo");
								sw.WriteLine("pause");
								sw.WriteLine("@echo on");
								// Parts are joined five operands per copy /b line. After each full
								// line, if parts remain, the rebuilt file becomes the first
								// operand of the next line. With 7 parts: 000–004 go into the
								// file, then file+005+006. With exactly 5 parts there is a single
								// line.
								var cmdParts = new List<string>();
								for (int i = 0; i < createdFiles.Count; i++)
								{
									cmdParts.Add(createdFiles[i]);
									if (cmdParts.Count == 5)
									{
										var cmdLine = string.Format(@"copy /b {0} ""{1}""", this.GetJoinedParts(cmdParts), EscapeBatchText(param_local.SourceFileInfo.Name, true));
										sw.WriteLine(cmdLine);
										cmdParts.Clear();
										if (i < createdFiles.Count - 1)
										{
											cmdParts.Add(param_local.SourceFileInfo.Name);
										}
									}
								}
								if (cmdParts.Count > 0)
								{
									var cmdLine = string.Format(@"copy /b {0} ""{1}""", this.GetJoinedParts(cmdParts), EscapeBatchText(param_local.SourceFileInfo.Name, true));
									sw.WriteLine(cmdLine);
								}
							}

							worker.ReportProgress(0);

							// The result goes to RunWorkerCompleted; new_file now holds the .cmd
							// name.
							args.Result = new BackgroundWorkerResult(param_local.SourceFileInfo.Name, param_local.DestinationDirectory, createdFiles, new_file);
						}
						catch (Exception)
						{
							throw;
						}
						finally
						{
							// Both streams are closed on success and on failure. The rethrown
							// exception reaches RunWorkerCompleted as args.Error.
							if (ifs != null)
							{
								ifs.Close();
							}
							if (ofs != null)
							{
								ofs.Close();
							}
						}
					};

				// The button stays disabled until the completed handler runs, or until the catch
				// below re-enables it if starting the worker throws.
				this.SplitFile.IsEnabled = false;

				bw.RunWorkerAsync(param);
			}
			catch (Exception e)
			{
				this.SplitFile.IsEnabled = true;
				MessageBox.Show(e.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void DisplaySplitResult(string SourceFile, string DestinationDirectory, List<string> CreatedParts, string CmdFile)
		{
			if (this.IsVistaCompatible)
			{
				using (new VistaLib.EnableThemingInScope(true))
				{
					var dialog = new TaskDialog();
					dialog.Cancelable = true;
					dialog.OwnerWindowHandle = new WindowInteropHelper(this).Handle;
					dialog.Caption = this.Title;
					dialog.DetailsExpanded = false;
					dialog.Icon = TaskDialogStandardIcon.Information;
					dialog.InstructionText = "Výsledek rozdělení souboru";
					dialog.Text =
						"Soubor " + SourceFile + " byl rozdělen na " + CreatedParts.Count.ToString() + ((CreatedParts.Count > 4) ? " částí." : " části.");
					dialog.StandardButtons = TaskDialogStandardButtons.Close;
					dialog.FooterText = "Spuštěním souboru " + CmdFile + " spojíte části dohromady.";
					dialog.FooterIcon = TaskDialogStandardIcon.Information;
					// The file list appears in the expandable details only for fewer than 100
					// parts.
					if (CreatedParts.Count < 100)
					{
						var sb = new StringBuilder("Byly vytvořeny tyto soubory:" + Environment.NewLine);
						foreach (var part in CreatedParts)
						{
							sb.Append(Environment.NewLine);
							sb.Append(part);
						}
						sb.Append(Environment.NewLine + CmdFile);
						dialog.DetailsExpandedText = sb.ToString();
						dialog.DetailsExpandedLabel = "Skrýt detaily";
						dialog.DetailsCollapsedLabel = "Zobrazit detaily";
					}

					// The command link opens the destination folder through Process.Start, but
					// only if the folder still exists.
					var cl_open = new TaskDialogCommandLink("openFolderButton", "Otevřít složku s částmi souboru");
					cl_open.Click += (cb_o, cb_args) =>
						{
							if (Directory.Exists(DestinationDirectory))
								Process.Start(DestinationDirectory);
						};
					dialog.Controls.Add(cl_open);

					dialog.Show();
				}
			}
			else
			{
				var sb = new StringBuilder();
				sb.Append(
						"Soubor " + SourceFile + " byl rozdělen na " + CreatedParts.Count.ToString() + ((CreatedParts.Count > 4) ? " částí." : " části."));
				sb.Append(Environment.NewLine);
				sb.Append(Environment.NewLine);
				sb.Append("Spuštěním souboru " + CmdFile + " spojíte části dohromady.");

				MessageBox.Show(sb.ToString(), this.Title, MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}

		/// <summary>
		/// Checks each part name Split will create. A cancelled or closed OverwriteFile dialog
		/// aborts the split, and choosing to overwrite all skips the remaining checks.
		/// </summary>
		private bool CheckFilesOverwrite(string FileName, string TargetDirectory, int FileParts)
		{
			var filename = System.IO.Path.GetFileNameWithoutExtension(FileName);
			for (int i = 0; i < FileParts; i++)
			{
				var new_file = string.Format("{0}.{1:000}", filename, i);
				new_file = System.IO.Path.Combine(TargetDirectory, new_file);
				if (File.Exists(new_file))
				{
					var d = new OverwriteFile();
					d.Owner = this;
					d.FileName = new_file;
					if (!d.ShowDialog().GetValueOrDefault())
					{
						return false;
					}
					if (d.OverwriteAllFiles)
					{
						return true;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Quotes each name and joins them with "+" for copy /b, so ["a.000","a.001"] becomes
		/// "a.000"+"a.001".
		/// </summary>
		private string GetJoinedParts(List<string> Parts)
		{
			return string.Join("+", Parts.Select(p => "\"" + EscapeBatchText(p, true) + "\"").ToArray());
		}

		private static string EscapeBatchText(string Text, bool Quoted)
		{
			// The % sign is doubled even in quoted text because the batch parser expands variables
			// inside quotes too.
			var escaped = Text.Replace("%", "%%");
			if (!Quoted)
			{
				// "^" is handled first, so the carets added for the later characters are not
				// escaped again. This step is skipped for quoted text, where these characters are
				// literal.
				foreach (var ch in new[] { "^", "&", "|", "<", ">" })
				{
					escaped = escaped.Replace(ch, "^" + ch);
				}
			}
			return escaped;
		}

	}
}
