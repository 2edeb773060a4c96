/*
 * Downloads a video from a video page as an FLV file, converts it to MP4 with ffmpeg, and passes
 * the result to import.exe, showing status and progress on a small form. A click on Go checks the
 * URL, disables the inputs and runs doConvert on a pool thread. doConvert calls getFLVRequest to
 * fetch the page (logging in and confirming age when asked), read the title and download link, and
 * save the file. It then starts ffmpeg, lets readStdErr turn ffmpeg's error output into progress,
 * and finally runs import.exe. Every control update from that worker thread goes through Invoke.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Text;
using System.Net;
using System.IO;
using System.Web;
using System.Diagnostics;

namespace iTube
{
	/// <summary>
	/// Summary description for FormMain.
	/// </summary>
	public class FormMain : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox txtURL;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.Button btnGo;
		private System.Windows.Forms.ProgressBar progressBar;
		/// <summary>
		/// Runs ffmpeg; doConvert replaces the designer's Arguments before each start, and stderr
		/// is redirected so readStdErr can parse it.
		/// </summary>
		private System.Diagnostics.Process process;
		/// <summary>
		/// Runs import.exe; doConvert sets its argument to the MP4's full path, and its standard
		/// output is read as the result.
		/// </summary>
		private System.Diagnostics.Process import;
		private System.Windows.Forms.LinkLabel linkLabel1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public FormMain()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormMain));
            this.btnGo = new System.Windows.Forms.Button();
            this.txtURL = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblStatus = new System.Windows.Forms.Label();
            this.process = new System.Diagnostics.Process();
            this.import = new System.Diagnostics.Process();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // btnGo
            // 
            this.btnGo.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnGo.Location = new System.Drawing.Point(412, 16);
            this.btnGo.Name = "btnGo";
            this.btnGo.Size = new System.Drawing.Size(64, 23);
            this.btnGo.TabIndex = 1;
            this.btnGo.Text = "Go!";
            this.btnGo.Click += new System.EventHandler(this.btnGo_Click);
            // 
            // txtURL
            // 
            this.txtURL.Location = new System.Drawing.Point(96, 17);
            this.txtURL.Name = "txtURL";
            this.txtURL.Size = new System.Drawing.Size(304, 20);
            this.txtURL.TabIndex = 0;
            this.txtURL.Text = "";
            // 
            // label1
            // 
            this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label1.Location = new System.Drawing.Point(16, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(80, 16);
            this.label1.TabIndex = 2;
            this.label1.Text = "YouTube URL:";
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(16, 72);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(460, 32);
            this.progressBar.TabIndex = 3;
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new System.Drawing.Point(16, 48);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(464, 16);
            this.lblStatus.TabIndex = 4;
            // 
            // process
            // 
            this.process.EnableRaisingEvents = true;
            this.process.StartInfo.Arguments = "-y  -maxfr 30 -i \"tmp.flv\" -title \"test\" -timestamp \"2006-08-30 08:53:59\" -bitexa" +
                "ct -vol 256 -vcodec xvid -s 320x240 -b 768 -acodec aac -ac 2 -ab 64 -f mp4 \"tmp" +
                ".mp4\"";
            this.process.StartInfo.CreateNoWindow = true;
            this.process.StartInfo.FileName = "transcoder/ffmpeg.exe";
            this.process.StartInfo.RedirectStandardError = true;
            this.process.StartInfo.RedirectStandardInput = true;
            this.process.StartInfo.RedirectStandardOutput = true;
            this.process.StartInfo.UseShellExecute = false;
            this.process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            this.process.SynchronizingObject = this;
            // 
            // import
            // 
            this.import.EnableRaisingEvents = true;
            this.import.StartInfo.CreateNoWindow = true;
            this.import.StartInfo.FileName = "import.exe";
            this.import.StartInfo.RedirectStandardError = true;
            this.import.StartInfo.RedirectStandardInput = true;
            this.import.StartInfo.RedirectStandardOutput = true;
            this.import.StartInfo.UseShellExecute = false;
            this.import.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            this.import.SynchronizingObject = this;
            // 
            // linkLabel1
            // 
            this.linkLabel1.Location = new System.Drawing.Point(0, 112);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(498, 24);
            this.linkLabel1.TabIndex = 2;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "http://www.author-site.example";
            this.linkLabel1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // FormMain
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(492, 139);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtURL);
            this.Controls.Add(this.btnGo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "FormMain";
            this.Text = "iTube";
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.EnableVisualStyles();
			Application.DoEvents();
			Application.Run(new FormMain());
		}

		/// <summary>
		/// Runs on the worker thread, so status changes go through Invoke; exceptions are not
		/// caught here but reach doConvert. pageURL is a path such as "/watch?v=abc", and the
		/// returned title is also the base name of the .flv written to the working directory.
		/// </summary>
		string getFLVRequest(string pageURL)
		{
			Invoke((MethodInvoker)delegate { lblStatus.Text = "Looking up link to download the video from..."; });

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://www.youtube.com" + pageURL);
			request.Method = "GET";

			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			StreamReader reader = new StreamReader(response.GetResponseStream());
			string content = reader.ReadToEnd();
			response.Close();

			// When the page asks for a login, it posts the login form and then the age
			// confirmation, and content ends up holding the confirmation response, which the
			// patterns below parse.
			if (content.IndexOf("logging in") > -1)
			{
				Invoke((MethodInvoker)delegate { lblStatus.Text = "Mature content: logging in..."; });

				request = (HttpWebRequest)WebRequest.Create("http://www.youtube.com/login");
				// The login response's cookies are kept and sent with the confirmation request.
				request.AllowAutoRedirect = false;
				request.CookieContainer = new CookieContainer();
				request.ContentType = "application/x-www-form-urlencoded";
				request.Method = "POST";

				byte[] data = Encoding.ASCII.GetBytes("current_form=loginForm&next_url=" + HttpUtility.UrlEncode(pageURL) + "&username=YOUR_USERNAME&password=YOUR_PASSWORD&action_login=Log%20In");

				Stream post = request.GetRequestStream();
				post.Write(data, 0, data.Length);
				post.Close();

				response = (HttpWebResponse)request.GetResponse();
				CookieCollection cookies = response.Cookies;
				reader = new StreamReader(response.GetResponseStream());
				content = reader.ReadToEnd();
				response.Close();

				Invoke((MethodInvoker)delegate { lblStatus.Text = "Mature content: confirming..."; });

				request = (HttpWebRequest)WebRequest.Create("http://www.youtube.com/verify_age?next_url=" + HttpUtility.UrlEncode(pageURL));
				request.AllowAutoRedirect = true;
				request.CookieContainer = new CookieContainer();
				request.CookieContainer.Add(cookies);
				request.ContentType = "application/x-www-form-urlencoded";
				request.Method = "POST";

				data = Encoding.ASCII.GetBytes("action_confirm=Confirm&next_url=" + HttpUtility.UrlEncode(pageURL));

				post = request.GetRequestStream();
				post.Write(data, 0, data.Length);
				post.Close();

				response = (HttpWebResponse)request.GetResponse();
				cookies.Add(response.Cookies);
				reader = new StreamReader(response.GetResponseStream());
				content = reader.ReadToEnd();
				response.Close();
			}

			// Takes the text of the first h1 up to the next "<"; "Cats: Part 1" becomes "Cats-
			// Part 1". With no match the title is empty and the file is just ".flv".
			Match titleMatch = Regex.Match(content, "<h1[^>]+>(.+?)<", RegexOptions.Compiled);
			// Replacing colons and other characters not allowed in file names with hyphens
			string title = titleMatch.Groups[1].Value.Replace(':', '-');
			foreach (char invalid in Path.GetInvalidFileNameChars())
			{
				title = title.Replace(invalid, '-');
			}
			Invoke((MethodInvoker)delegate { lblStatus.Text = "Downloading video..."; });

			// Captures "video_id=…" and "&t=…" from the page and joins them into the get_video
			// query, e.g. "video_id=X&t=Y".
			Match videoMatch = Regex.Match(content, "(video_id=.+?)&.+?(&t=.+?)&f", RegexOptions.Compiled);
			string downloadURL = "http://www.youtube.com/get_video?" + videoMatch.Groups[1] + videoMatch.Groups[2];

			request = (HttpWebRequest)WebRequest.Create(downloadURL);
			response = (HttpWebResponse)request.GetResponse();
			Stream reading = response.GetResponseStream();

			Stream writing = File.Create(title + ".flv");

			// A response without a length reports -1, and the bar takes no negative maximum
			Invoke((MethodInvoker)delegate { progressBar.Maximum = Math.Max((int)response.ContentLength, 0); });
			byte[] buffer = new byte[8 * 1024];
			try
			{
				for (; ;)
				{
					int actuallyRead = reading.Read(buffer, 0, buffer.Length);

					// The final zero-byte read also passes through here before the loop ends. The
					// clamp keeps Value within Maximum, so with an unknown length (Maximum 0) the
					// bar stays empty.
					Invoke((MethodInvoker)delegate { progressBar.Value = Math.Min(progressBar.Value + actuallyRead, progressBar.Maximum); });

					if (actuallyRead <= 0)
					{
						break;
					}

					writing.Write(buffer, 0, actuallyRead);
				}
			}
			finally
			{
				writing.Close();
				reading.Close();
			}

			Invoke((MethodInvoker)delegate { lblStatus.Text = "Video downloaded..."; });
			return title;
		}

		/// <summary>
		/// Touches controls directly, so the worker thread only calls it inside Invoke.
		/// </summary>
		void setGUI(bool enabled)
		{
			btnGo.Enabled = enabled;
			txtURL.Enabled = enabled;
		}

		delegate void readStdErrDelegate();

		/// <summary>
		/// Reads ffmpeg's stderr in two passes until the stream ends. The first pass sets the bar's
		/// maximum in seconds from the Duration line, e.g. "Duration: 00:03:25" gives 205. The
		/// second pass sets the value from the whole seconds after each "time=", e.g. "time=12.34"
		/// gives 12. With no Duration line, the first pass consumes all output.
		/// </summary>
		void readStdErr()
		{
			Invoke((MethodInvoker)delegate { lblStatus.Text = "Converting video..."; });

			string line;

			StreamReader stderr = process.StandardError;
			while ((line = stderr.ReadLine()) != null)
			{
				Match findDuration = Regex.Match(line, @"Duration:\s*(\d\d):(\d\d):(\d\d)", RegexOptions.Compiled);
				if (findDuration.Success)
				{
					Invoke((MethodInvoker)delegate { progressBar.Maximum = Int32.Parse(findDuration.Groups[1].Value) * 3600 + Int32.Parse(findDuration.Groups[2].Value) * 60 + Int32.Parse(findDuration.Groups[3].Value); });

					break;
				}
			}

			while ((line = stderr.ReadLine()) != null)
			{
				Match findProgress = Regex.Match(line, @"time=\s*(\d+)", RegexOptions.Compiled);
				if (findProgress.Success)
				{
					// The converter's last time can pass the whole seconds of the input's duration
					int time = Int32.Parse(findProgress.Groups[1].Value);
					Invoke((MethodInvoker)delegate { progressBar.Value = Math.Min(time, progressBar.Maximum); });
				}
			}
		}

		delegate void doConvertDelegate();

		void doConvert()
		{
			string title;

			try
			{
				string[] parts = ((string)Invoke(new Func<string>(() => txtURL.Text))).Split('/');

				title = getFLVRequest("/" + parts[parts.Length - 1]);
			}
			catch (Exception)
			{
				Invoke((MethodInvoker)delegate
				{
					lblStatus.Text = "Failed to download the video - please make sure you have a valid URL...";
					setGUI(true);
				});
				return;
			}

			try
			{
				Invoke((MethodInvoker)delegate
				{
					lblStatus.Text = "Starting conversion...";

					// A placeholder maximum of the FLV's byte size; readStdErr replaces it once
					// ffmpeg reports the duration.
					progressBar.Maximum = (int)new FileInfo(title + ".flv").Length;
					progressBar.Value = 0;
				});

				process.StartInfo.Arguments = " -y  -maxfr 30 -i \"" + title + ".flv\" -title \"" + title + "\" -timestamp \"2006-08-30 08:53:59\" -bitexact -vol 256 -vcodec xvid -s 320x240 -b 768 -acodec aac -ac 2 -ab 64 -f mp4 \"" + title + ".mp4\"";

				process.Start();

				// Reading stderr to its end before WaitForExit keeps the redirected pipe drained,
				// so the converter does not stall on a full buffer.
				readStdErr();

				// A failed conversion keeps the FLV and is not imported
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new Exception("The converter failed");
				}
			}
			catch (Exception)
			{
				Invoke((MethodInvoker)delegate
				{
					lblStatus.Text = "Error converting the video...";
					progressBar.Value = 0;
					setGUI(true);
				});
				return;
			}

			// Reached only after ffmpeg exits with code 0, so the FLV is removed only once an MP4
			// exists.
			File.Delete(title + ".flv");

			Invoke((MethodInvoker)delegate { lblStatus.Text = "Importing into iTunes..."; });

			import.StartInfo.Arguments = "\"" + System.IO.Directory.GetCurrentDirectory() + "/" + title + ".mp4" + "\"";

			import.Start();

			// Blocks until import.exe closes its output; only the exact text "ok" counts as
			// success, so "ok" followed by a newline is reported as an error.
			string output = import.StandardOutput.ReadToEnd();
			Invoke((MethodInvoker)delegate
			{
				if (output.Equals("ok"))
				{
					lblStatus.Text = "Done...";
				}
				else
				{
					lblStatus.Text = "Error importing video into iTunes...";
				}

				progressBar.Value = 0;

				Focus();
				setGUI(true);
			});
		}

		private void btnGo_Click(object sender, System.EventArgs e)
		{
			string url = txtURL.Text;

			if (!url.ToLower().StartsWith("http://"))
			{
				url = "http://" + url;
			}

			if (!Regex.IsMatch(url, @"http://(www\.){0,1}youtube.com/", RegexOptions.Compiled))
			{
				lblStatus.Text = "Invalid URL...";
				return;
			}

			setGUI(false);
			doConvertDelegate convert = new doConvertDelegate(doConvert);
			convert.BeginInvoke(null, null);
		}

		private void menuItem3_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void linkLabel1_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			System.Diagnostics.Process.Start("http://www.author-site.example");
		}

		private void FormMain_Load(object sender, System.EventArgs e)
		{
		}
	}
}
