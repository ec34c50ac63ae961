/*
 * Downloads the device event log and writes it as log.bin and log.json in the working directory.
 * Loading the window starts run. run reads the device info and log layout, fetches the log in
 * chunks into one buffer while moving the progress bar, then decodes each block into JSON. Cancel
 * and unloading both cancel the shared token, and run always ends by closing the window.
 */
using CML;
using JsonLParser;
using PRM9_mobile.Objects;
using UtilsLib;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace QUANETIX.Dialogs
{
	/// <summary>
	/// Interaction logic for LogDownloadDialog.xaml
	/// </summary>
	public partial class LogDownloadDialog : Window
	{
		CancellationTokenSource cancel = new CancellationTokenSource();
		PRM9Protocol protocol;

		public LogDownloadDialog(PRM9Protocol protocol)
		{
			InitializeComponent();
			this.protocol = protocol;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// run is started without being awaited; its own try/catch handles errors.
			run();
		}

		private void Window_Unloaded(object sender, RoutedEventArgs e)
		{
			cancel.Cancel();
		}

		private async Task run()
		{
			var token = cancel.Token   ;

			try
			{
				var info = await protocol.CmdInfoCommand(new CmdInfo(), token);
				
				if (info == null)
				{
					MsgBox.ShowError(this, App.ResString("CommunicationError"));
					return;
				}
				
				var loginfo = await protocol.CmdLogInfo(token, true);
				
				if (loginfo == null)
				{
					MsgBox.ShowError(this, App.ResString("CommunicationError"));
					return;
				}

				// The log size is rounded up to whole blocks, so every block decoded later is
				// complete. A LogSize of 10000 with a BlockSize of 4096 gives blk = 3 and a
				// 12288-byte buffer.
				uint blk = (loginfo.LogSize + loginfo.BlockSize - 1) / loginfo.BlockSize;
				var buffer = new Byte[blk * loginfo.BlockSize];
				
				uint address = loginfo.LogOffset;

				progressBar.Maximum = 1000;
				// Scales byte counts to the bar's 0–1000 range. Before each read, the bar is set
				// to the end of that chunk.
				double progressK = 1000.0d / buffer.Length;
				
				uint offset = 0;

				while (offset < buffer.Length)
				{
					// Each request reads at most 0x4000 bytes; the last one takes only the
					// remainder. With 12288 bytes, a single request reads everything.
					uint sz = (uint)Math.Min(0x4000, buffer.Length - offset);
					AppLog.Write($"offset:{offset} size:{sz}");
					progressBar.Value = progressK * (offset + sz);
					
					var chunk = await protocol.CmdLogReadBlock(token, address + offset, sz);
					chunk?.CopyTo(buffer, offset);
					
					// A null chunk ends the download early. The unread tail of the buffer stays
					// zero and is still decoded and saved.
					if(chunk == null)
					{
						break;
					}
					
					offset += sz;
				}
				
				const int fileVersion = 1;

				var dataArray = JsonValue.CreateArray();

				JsonValue jsonLog = JsonValue.CreateObject(
					"sn", info.SerialNumber,
					"version", PRM9LogDecode.VersionToString(info.ProductVersion),
					"timestamp", DateTime.UtcNow.ToString(@"yyyy-MM-dd\THH:mm:ss.fffZ"),
					"file_version", fileVersion,
					"Data", dataArray
				);

				uint bix = 0;
				while (bix < buffer.Length)
				{
					// Blocks whose header fails verification are skipped. Each accepted block
					// starts with a _block record that carries its epoch and Hours divided by
					// 3600.
					var log = new PRM9LogDecode(new ByteBuffer(buffer, (int)bix, (int)loginfo.BlockSize));

					if(log.HeaderVerified)
					{
						var records = JsonValue.CreateArray();
						records.Add(JsonValue.CreateObject(
							"type", "_block",
							"epoch", log.Block,
							"hrs", log.Hours / 3600
						));

						ILogRecord rec;
						while((rec = log.ReadLog()) != null)
						{
							records.Add(rec.JsonValue);
						}

						var logBlock = JsonValue.CreateObject(
							"device", info.SerialNumber,
							"records", records,
							"timestamp", DateTime.UtcNow.ToString(@"yyyy-MM-dd\THH:mm:ss.fffZ")
						);

						dataArray.Add(logBlock);
					}
					bix += loginfo.BlockSize;
				}

				File.WriteAllBytes("log.bin", buffer);
				File.WriteAllText("log.json", jsonLog.ToString());
			}
			catch (OperationCanceledException)
			{
				// just close
			}
			catch (Exception ex)
			{
				AppLog.Write(ex);
				MsgBox.Show(App.Current.MainWindow, ex.ToString(), App.ResString("ERROR_TITLE"), MsgBox.MsgBoxStyle.OK, MsgBox.MsgBoxIcon.Error);
			}
			finally
			{
				try
				{
					// Any exception from Close is swallowed, so the finally block cannot throw out
					// of run.
					Close();
				}
				catch
				{
				}
			}
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			cancel.Cancel();
		}
	}
}
