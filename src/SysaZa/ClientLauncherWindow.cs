/*
 * Runs a borderless, bitmap-skinned update window: once shown, it loads two announcement panes and
 * starts a Downloader on a thread-pool thread, then enables START to launch the game. Background
 * work reports back only through BeginInvoke, and the flags running, ready, gameRunning and
 * closeRequested decide which button actions and close requests are honoured. A START click either
 * retries the update or starts the game. After starting the game, the window hides, waits on a
 * background thread for the game to exit, then closes itself. Each AnnouncementPane fetches its
 * HTML page on its own worker with retries and shows it in a locked-down WebBrowser.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SysaZa {
	/// <summary>
	/// Image button drawn from a sprite sheet of four equal frames laid side by side, picked by
	/// state.
	/// </summary>
	sealed class ClassicButton : Button {
		readonly Bitmap sheet;
		bool hover, down;

		internal ClassicButton (string name, string label, Rectangle bounds, int width, int height, Color mask) {
			// The sheet is requested four frames wide, so each frame is width by height before it
			// is scaled into Bounds.
			sheet = ClassicSkin.Load (name, width * 4, height);
			sheet.MakeTransparent (mask);
			Text = label;
			AccessibleName = label;
			Bounds = bounds;
			Cursor = Cursors.Hand;
			SetStyle (ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			BackColor = Color.Transparent;
			FlatStyle = FlatStyle.Flat;
			FlatAppearance.BorderSize = 0;
		}

		protected override void OnPaint (PaintEventArgs e) {
			// Frame 0 is idle, 1 is hover or focus, 2 is pressed and 3 is disabled, so disabled
			// wins over every other state.
			int state = Enabled ? (down ? 2 : ((hover || Focused) ? 1 : 0)) : 3;
			// For an 87-pixel frame on a 348-pixel sheet, state 2 draws source x 174 to 261
			// stretched over the client area.
			e.Graphics.DrawImage (sheet, ClientRectangle, new Rectangle (state * sheet.Width / 4, 0, sheet.Width / 4, sheet.Height), GraphicsUnit.Pixel);
		}

		protected override void OnMouseEnter (EventArgs e) {
			hover = true;
			Invalidate ();
			base.OnMouseEnter (e);
		}

		protected override void OnMouseLeave (EventArgs e) {
			hover = false;
			// Leaving the button also clears the pressed look, so dragging out with the button
			// held no longer shows frame 2.
			down = false;
			Invalidate ();
			base.OnMouseLeave (e);
		}

		protected override void OnMouseDown (MouseEventArgs e) {
			if (e.Button == MouseButtons.Left) {
				down = true;
				Invalidate ();
			}
			base.OnMouseDown (e);
		}

		protected override void OnMouseUp (MouseEventArgs e) {
			down = false;
			Invalidate ();
			base.OnMouseUp (e);
		}

		/// <summary>
		/// Repaint so the disabled frame appears or clears at once when Enabled is set from code.
		/// </summary>
		protected override void OnEnabledChanged (EventArgs e) {
			Invalidate ();
			base.OnEnabledChanged (e);
		}

		protected override void Dispose (bool disposing) {
			if (disposing) sheet.Dispose ();
			base.Dispose (disposing);
		}
	}

	public sealed class DownloadWindow : Form {
		readonly Bitmap skin, banner, tile;
		readonly Label message = new Label (), detail = new Label ();
		readonly ClassicButton start;
		readonly ClassicButton options;
		readonly ClassicButton exit;
		readonly string server;
		readonly string channel;
		readonly string testServer;
		readonly string[] gameArguments;
		readonly bool fixedInstallation;
		string target;
		Downloader worker;
		/// <summary>
		/// running is true while a Downloader session runs; ready means the last run succeeded and
		/// worker can start the game; gameRunning blocks updates, options and closing until the
		/// game exits.
		/// </summary>
		bool running, ready, gameRunning, closeRequested;
		/// <summary>
		/// UTC tick time of the last progress update sent to the UI thread, used by Report for
		/// throttling.
		/// </summary>
		long lastUi;
		int percent;
		readonly System.Collections.Generic.List<AnnouncementPane> panes = new System.Collections.Generic.List<AnnouncementPane> ();

		[DllImport ("user32.dll")]
		static extern bool ReleaseCapture ();
		[DllImport ("user32.dll")]
		static extern IntPtr SendMessage (IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

		public DownloadWindow (string endpoint, string id) : this (endpoint, id, null, new string[0], null) {
		}

		public DownloadWindow (string endpoint, string id, string fixedFolder, string[] arguments, string gameServer = null) {
			server = endpoint.TrimEnd ('/');
			channel = id;
			gameArguments = arguments ?? new string[0];
			fixedInstallation = fixedFolder != null;
			testServer = gameServer;
			string here = AppDomain.CurrentDomain.BaseDirectory;
			// An explicit folder wins; otherwise the launcher's own folder is used if either game
			// executable sits beside it, else a fixed subfolder of it.
			target = Path.GetFullPath (fixedFolder ?? (File.Exists (Path.Combine (here, "mir3.exe")) || File.Exists (Path.Combine (here, "AlefClient64_Release.exe")) ? here : Path.Combine (here, "AC客户端64")));
			Text = "Archlord Auto Update" + (Downloader.LocalScope (server) != null || testServer != null ? " [Local Test]" : "");
			AccessibleName = "Archlord 原版登录器";
			AutoScaleMode = AutoScaleMode.None;
			FormBorderStyle = FormBorderStyle.None;
			ClientSize = new Size (800, 620);
			StartPosition = FormStartPosition.CenterScreen;
			BackColor = Color.Black;
			Font = new Font ("Microsoft YaHei UI", 8F);
			DoubleBuffered = true;
			skin = ClassicSkin.Load ("base.bmp", 800, 620);
			// Environment.TickCount & 3 gives 0 to 3, so one of four banner bitmaps is picked at
			// random on each start.
			banner = ClassicSkin.Load ("banner" + (1 + (Environment.TickCount & 3)) + ".bmp", 786, 191);
			tile = ClassicSkin.Load ("progress.bmp", 5, 10);
			start = new ClassicButton ("start.bmp", "START", new Rectangle (591, 540, 87, 40), 87, 40, Color.Blue) { Enabled = false };
			options = new ClassicButton ("option.bmp", "OPTION", new Rectangle (687, 540, 87, 40), 87, 40, Color.Blue);
			exit = new ClassicButton ("close.bmp", "关闭", new Rectangle (776, 3, 16, 16), 17, 17, Color.Blue) { TabStop = false };
			Controls.Add (start);
			Controls.Add (options);
			Controls.Add (exit);
			foreach (Label label in new[] { message, detail }) {
				label.ForeColor = Color.White;
				label.BackColor = Color.Transparent;
				label.TextAlign = ContentAlignment.MiddleCenter;
				label.AutoEllipsis = true;
				Controls.Add (label);
			}
			message.Bounds = new Rectangle (175, 545, 338, 13);
			message.Text = "正在检查更新…";
			detail.Bounds = new Rectangle (175, 563, 338, 13);
			detail.Text = "0%";
			AddAnnouncement (true, new Rectangle (43, 253, 450, 246));
			AddAnnouncement (false, new Rectangle (510, 253, 245, 246));
			// START has two roles: it launches once an update has finished, and it retries when
			// idle after a failure.
			start.Click += delegate { if (ready) Launch (); else if (!running) Begin (false); };
			options.Click += delegate { ShowOptions (); };
			exit.Click += delegate { Close (); };
			Shown += delegate { LoadAnnouncements (); Begin (false); };
			// Close requests during a game run are refused. During an update, Close only asks the
			// worker to cancel, and Begin's completion callback calls Close again once running is
			// false.
			FormClosing += delegate (object sender, FormClosingEventArgs e) {
				if (gameRunning) { e.Cancel = true; return; }
				if (running) {
					closeRequested = true;
					worker.Cancel = true;
					message.Text = "正在停止更新…";
					options.Enabled = false;
					e.Cancel = true;
				} else if (worker != null) {
					worker.Dispose ();
					worker = null;
				}
			};
		}

		void AddAnnouncement (bool left, Rectangle bounds) {
			// Each pane keeps the install folder given here for its log, even if the user later
			// changes target in the options.
			AnnouncementPane pane = new AnnouncementPane (left, target);
			pane.Bounds = bounds;
			Controls.Add (pane);
			panes.Add (pane);
		}

		void LoadAnnouncements () {
			foreach (AnnouncementPane pane in panes) pane.LoadPage (server);
		}

		protected override void OnMouseDown (MouseEventArgs e) {
			base.OnMouseDown (e);
			// A left press in the top 26 pixels goes to the window through ReleaseCapture and
			// SendMessage, so this strip moves the borderless window.
			if (e.Button == MouseButtons.Left && e.Y < 26) {
				ReleaseCapture ();
				SendMessage (Handle, 0xA1, new IntPtr (2), IntPtr.Zero);
			}
		}

		protected override void OnPaintBackground (PaintEventArgs e) {
			e.Graphics.DrawImageUnscaled (skin, 0, 0);
			e.Graphics.DrawImageUnscaled (banner, 7, 26);
		}

		protected override void OnPaint (PaintEventArgs e) {
			// Fills two rows of tiles, 18 pixels apart, up to 480 pixels at 100%. At 50% the limit
			// is 240, so a 5-pixel tile is drawn at x offsets 0 to 235.
			for (int row = 0; row < 2; row++)
				for (int x = 0; x < 480 * percent / 100; x += tile.Width)
					e.Graphics.DrawImageUnscaled (tile, 92 + x, 546 + row * 18);
			base.OnPaint (e);
		}

		/// <summary>
		/// Called by Downloader on its worker thread. Updates come at most about every 150 ms
		/// (1,500,000 ticks), except the final one where done equals total, which always goes
		/// through.
		/// </summary>
		void Report (string text, long done, long total) {
			long now = DateTime.UtcNow.Ticks;
			if (now - lastUi < 1500000 && done != total) return;
			lastUi = now;
			// Zero total gives 0%, and the result is capped at 100; for example done 50 of total
			// 200 gives 25.
			int value = total > 0 ? (int)Math.Min (100, done * 100.0 / total) : 0;
			try {
				// Swallowing the exception covers the case where the window handle is already
				// gone. The callback also skips the update if the run has ended or a close is
				// pending.
				BeginInvoke ((Action)delegate {
					if (!running || closeRequested) return;
					message.Text = text;
					SetProgress (value);
				});
			} catch {}
		}

		void SetProgress (int value) {
			percent = value;
			detail.Text = value + "%";
			// Invalidates only the strip holding the progress bar and labels, not the whole
			// skinned form.
			Invalidate (new Rectangle (90, 545, 484, 32));
		}

		void Begin (bool repairMode) {
			if (running || gameRunning) return;
			// A previous session is disposed before a new one is created, so only one Downloader
			// is held in worker at a time.
			if (worker != null) { worker.Dispose (); worker = null; }
			ready = false;
			running = true;
			start.Enabled = false;
			options.Enabled = false;
			message.Text = repairMode ? "正在完整校验客户端…" : "正在检查更新…";
			SetProgress (0);
			Downloader session = new Downloader (server, channel, target, Report, testServer);
			worker = session;
			// Run happens off the UI thread. Its result or exception is captured and passed back
			// to the UI thread in one BeginInvoke.
			ThreadPool.QueueUserWorkItem (delegate {
				Exception error = null;
				System.Collections.Generic.Dictionary<string, object> verified = null;
				try {
					verified = session.Run (repairMode);
				} catch (Exception ex) {
					error = ex;
				}
				try {
					BeginInvoke ((Action)delegate {
						running = false;
						options.Enabled = true;
						// A close that was deferred while the run was active is finished here, now
						// that running is false.
						if (closeRequested) { session.Dispose (); worker = null; Close (); return; }
						if (error != null) {
							session.Dispose ();
							worker = null;
							message.Text = "更新未完成，点击 START 重试";
							detail.Text = error.Message;
							start.Enabled = true;
							return;
						}
						ready = true;
						SetProgress (100);
						message.Text = "更新完成，请点击 START 进入游戏";
						// The success path assumes the dictionary returned by Run holds a version
						// entry.
						detail.Text = "版本 " + Convert.ToString (verified["version"]) + " · 100%";
						start.Enabled = true;
					});
				} catch {
					session.Dispose ();
				}
			});
		}

		void Launch () {
			// Needs a finished, successful session that is still held; otherwise START does
			// nothing.
			if (!ready || worker == null || running || gameRunning) return;
			Downloader session = worker;
			try {
				gameRunning = true;
				start.Enabled = false;
				options.Enabled = false;
				message.Text = "正在启动游戏…";
				System.Diagnostics.Process child = session.StartGame (gameArguments);
				Hide ();
				// A background thread waits for the game to exit, then disposes the session and
				// process. It clears the flags on the UI thread so the FormClosing handler lets
				// Close through.
				new Thread (delegate () {
					try {
						child.WaitForExit ();
					} finally {
						session.Dispose ();
						child.Dispose ();
						try {
							BeginInvoke ((Action)delegate {
								worker = null;
								ready = false;
								gameRunning = false;
								Close ();
							});
						} catch {}
					}
				}) { IsBackground = true }.Start ();
			} catch (Exception ex) {
				gameRunning = false;
				ready = false;
				session.Dispose ();
				worker = null;
				start.Enabled = true;
				options.Enabled = true;
				message.Text = "启动未完成，点击 START 重新检查";
				detail.Text = ex.Message;
				Show ();
			}
		}

		void ShowOptions () {
			if (running || gameRunning) return;
			using (ClassicOptions dialog = new ClassicOptions (target, fixedInstallation)) {
				DialogResult result = dialog.ShowDialog (this);
				// A new folder discards the current session and starts a normal update there; a
				// repair request on an unchanged folder starts a full check instead.
				if (result == DialogResult.OK && dialog.SelectedFolder != target) {
					target = dialog.SelectedFolder;
					ready = false;
					if (worker != null) { worker.Dispose (); worker = null; }
					Begin (false);
				} else if (dialog.RepairRequested) Begin (true);
			}
		}
		protected override void Dispose (bool disposing) {
			if (disposing) {
				skin.Dispose ();
				banner.Dispose ();
				tile.Dispose ();
				// A worker still used by a running update or game is left to the background code
				// that disposes it.
				if (worker != null && !running && !gameRunning) worker.Dispose ();
			}
			base.Dispose (disposing);
		}
	}

	sealed class AnnouncementPane : Panel {
		/// <summary>
		/// Static, so both panes serialise writes to the shared log file.
		/// </summary>
		static readonly object logGate = new object ();
		readonly bool left;
		readonly string logFolder;
		readonly WebBrowser browser = new WebBrowser ();
		readonly Label fallback = new Label ();
		readonly LinkLabel retry = new LinkLabel ();
		string endpoint;
		/// <summary>
		/// 1 while a download is in flight, set and cleared with Interlocked so that a retry click
		/// cannot start a second load.
		/// </summary>
		int loading;
		/// <summary>
		/// Set on Dispose and read by the worker thread, so pending retries stop and no callback
		/// goes to a disposed control.
		/// </summary>
		volatile bool closed;

		internal AnnouncementPane (bool isLeft, string clientFolder) {
			left = isLeft;
			BackColor = Color.FromArgb (22, 18, 14);
			logFolder = Path.Combine (clientFolder, "LOG");
			fallback.Dock = DockStyle.Fill;
			fallback.Padding = new Padding (18);
			fallback.ForeColor = Color.FromArgb (203, 183, 136);
			fallback.Font = new Font ("Microsoft YaHei UI", 10F);
			fallback.Text = isLeft ? "游戏公告\r\n\r\n正在加载公告…" : "客户端更新\r\n\r\n正在检查版本…";
			Controls.Add (fallback);
			browser.Dock = DockStyle.Fill;
			browser.Visible = false;
			browser.ScriptErrorsSuppressed = true;
			browser.AllowWebBrowserDrop = false;
			browser.IsWebBrowserContextMenuEnabled = false;
			browser.WebBrowserShortcutsEnabled = false;
			// Only about: navigation, as used by DocumentText, stays in the pane. http and https
			// links open in the default browser; every other scheme is blocked.
			browser.Navigating += delegate (object sender, WebBrowserNavigatingEventArgs e) {
				if (e.Url.Scheme == "about") return;
				e.Cancel = true;
				if (e.Url.Scheme == "http" || e.Url.Scheme == "https") {
					try { System.Diagnostics.Process.Start (new System.Diagnostics.ProcessStartInfo (e.Url.AbsoluteUri) { UseShellExecute = true }); }
					catch {}
				}
			};
			browser.NewWindow += delegate (object sender, System.ComponentModel.CancelEventArgs e) { e.Cancel = true; };
			// The fallback label stays visible until a document has rendered, then the browser is
			// brought in front of it.
			browser.DocumentCompleted += delegate {
				browser.Visible = true;
				browser.BringToFront ();
			};
			Controls.Add (browser);
			retry.Text = "重新加载公告";
			retry.Dock = DockStyle.Bottom;
			retry.Height = 28;
			retry.Padding = new Padding (18, 0, 0, 0);
			retry.LinkColor = Color.FromArgb (230, 196, 114);
			retry.Visible = false;
			retry.LinkClicked += delegate { LoadPage (endpoint); };
			Controls.Add (retry);
		}

		internal static string DownloadPage (string server, bool left) {
			string root = server.TrimEnd ('/');
			System.Net.HttpWebRequest request = Downloader.Request (root + "/launcher/" + (left ? "left.html" : "right.html"));
			// NoCacheNoStore makes each load fetch the page again from the server.
			request.CachePolicy = new System.Net.Cache.RequestCachePolicy (System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
			using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse ())
			using (Stream raw = response.GetResponseStream ())
			using (StreamReader reader = new StreamReader (raw, System.Text.Encoding.UTF8)) {
				if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new IOException ("公告不可用");
				char[] buffer = new char[1024];
				System.Text.StringBuilder text = new System.Text.StringBuilder ();
				int n;
				while ((n = reader.Read (buffer, 0, buffer.Length)) > 0) {
					text.Append (buffer, 0, n);
					// Reading stops with an error once more than 256 K characters have arrived, so
					// a huge page never fully reaches the browser.
					if (text.Length > 256 * 1024) throw new IOException ("公告过长");
				}
				return text.ToString ();
			}
		}

		void NoticeLog (string text) {
			try {
				lock (logGate) {
					Directory.CreateDirectory (logFolder);
					string path = Path.Combine (logFolder, "launcher-announcements.log");
					// When the log passes 256 KB it is emptied before the append, which keeps its
					// size bounded.
					if (File.Exists (path) && new FileInfo (path).Length > 256 * 1024) File.WriteAllText (path, "", System.Text.Encoding.UTF8);
					File.AppendAllText (path, DateTime.Now.ToString ("yyyy-MM-dd HH:mm:ss ") + (left ? "left" : "right") + " " + text + Environment.NewLine, System.Text.Encoding.UTF8);
				}
			} catch {}
		}

		internal void LoadPage (string server) {
			if (closed || Interlocked.CompareExchange (ref loading, 1, 0) != 0) return;
			endpoint = server;
			retry.Visible = false;
			fallback.Text = left ? "游戏公告\r\n\r\n正在加载公告…" : "客户端更新\r\n\r\n正在加载公告…";
			ThreadPool.QueueUserWorkItem (delegate {
				string html = null;
				// Up to three attempts, sleeping 1 s after the first failure and 2 s after the
				// second; a close stops the loop early.
				for (int attempt = 1; attempt <= 3 && !closed; attempt++) {
					try {
						html = DownloadPage (server, left);
						NoticeLog ("loaded chars=" + html.Length + " attempt=" + attempt);
						break;
					} catch (Exception ex) {
						NoticeLog ("failed attempt=" + attempt + " " + ex.Message);
						if (attempt < 3 && !closed)
							Thread.Sleep (attempt * 1000);
					}
				}
				// The flag is cleared before the UI callback, so the retry link shown on failure
				// can start a new load.
				Interlocked.Exchange (ref loading, 0);
				if (closed) return;
				try {
					BeginInvoke ((Action)delegate {
						if (html == null) {
							fallback.Text = left ? "游戏公告\r\n\r\n公告暂时无法加载，请点击下方重试。" : "客户端更新\r\n\r\n公告暂时无法加载，更新进度见下方进度条。";
							retry.Visible = true;
							retry.BringToFront ();
							return;
						}
						browser.DocumentText = html;
					});
				} catch {}
			});
		}

		protected override void Dispose (bool disposing) {
			// Set before base disposal so the worker sees it as soon as possible.
			closed = true;
			base.Dispose (disposing);
		}
	}
}
