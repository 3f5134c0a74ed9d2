/*
 * Shows a progress window that checks a server for a newer program version, downloads the listed
 * files, then launches the main program. On Load it picks a server, compares the server version
 * with a local config value as invariant-culture dates, and either starts the app or calls
 * DownloadZipFiles. Download starts one async WebClient transfer to a staging path; the completion
 * handler moves that file into place and starts the next index, and the last completion writes the
 * new version to config. Static fields hold progress state shared by these handlers, and Cancel
 * only sets a flag read by the next progress event.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Net;
using App.Errors;
using App.Net;
using Requests;
using Results;

namespace App.Updater
{
	public class UpdateForm : Form
	{
		/// <summary>
		/// One WebClient serves every file download, so its progress and completion handlers are
		/// attached once.
		/// </summary>
		WebClient wc=new WebClient();
		
		/// <summary>
		/// Base URL of the update server, set in Load and prefixed to every list, size, version and
		/// file URL.
		/// </summary>
		static private string _server;
		
    	/// <summary>
    	/// Total bytes from the server's size document; the denominator of the overall progress
    	/// bar.
    	/// </summary>
    	static private long _filesizes;
    	static private int _numberoffiles;
    	static private string[] _filelist;
    	/// <summary>
    	/// Count of downloads started so far. It is also the index of the next file, because
    	/// Download increments it before each transfer.
    	/// </summary>
    	static private int _filescounted;
    	/// <summary>
    	/// Bytes of all finished files; the progress handler adds the current file's received bytes
    	/// to this.
    	/// </summary>
    	static private long _filesizescountedplussizecurrentfile;
    	static private string _currentfile;
    	
    	/// <summary>
    	/// Holds the current file's total size so the completion handler can add it to the finished
    	/// total.
    	/// </summary>
    	static private long _lastnumberofbytesreceived;
    	
    	private bool abort;
    	
    	private System.ComponentModel.IContainer components = null;
    	
		public UpdateForm()
		{
			InitializeComponent();
		}
		
		void UpdateForm_Load(object sender, EventArgs e)
		{
		    try{
				abort=false;
				HttpRequester requester=new HttpRequester();
				HttpResult info;
				HttpRequestOptions infoserver=new HttpRequestOptions();
				
				
				// The first URL becomes the server only if its response equals an expected text.
				// Otherwise the second URL's response, if it contains a marker, is used as the
				// server itself; if neither works, a message is shown and Load returns without
				// starting the app.
				infoserver.Url=Resources.StringTable.jg(40);
							
				info=requester.Send(infoserver);
				if(info.ResponseData == Resources.StringTable.jg(98)){
					_server = Resources.StringTable.jg(40);
				} else {
					HttpRequester requesterby=new HttpRequester();
					HttpRequestOptions infoserverby=new HttpRequestOptions();
					
		    		infoserverby.Url=Resources.StringTable.jg(108);
		    		
					info=requesterby.Send(infoserverby);
					if(info.ResponseData.Contains(Resources.StringTable.jg(192))){
						_server = info.ResponseData;
					} else {
						MessageBox.Show(Resources.StringTable.jg(210));
						return;
					}
				}
				
				
				// An empty value on either side skips the date comparison and starts the app
				// unchanged.
				string updateVersion =GetUpdateVersion(_server);
				string localVersion = ReadConfigValue(Application.StartupPath +Resources.StringTable.jg(248), Resources.StringTable.jg(276));

				if(!string.IsNullOrEmpty(updateVersion) && !string.IsNullOrEmpty(localVersion))
				{
					// Updates only when the server date is strictly later; an equal or older date
					// starts the app. Convert.ToDateTime throws on unparsable text, which reaches
					// the catch and ErrorReporter.
					if( DateTime.Compare( Convert.ToDateTime(updateVersion,CultureInfo.InvariantCulture) , Convert.ToDateTime(localVersion,CultureInfo.InvariantCulture))  > 0 )
					{
						DownloadZipFiles();
					}
					else
					{
						StartApp();
					}
				}
				else
				{
					StartApp();
				}
		    } catch(Exception ex) {ErrorReporter.ShowError(ex);}
		}
    	
    	private void DownloadZipFiles()
    	{
    		wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(delegate(object wcsender, DownloadProgressChangedEventArgs e) 
    		{
    			// After Cancel, the transfer is stopped, each listed file is removed from its
    			// staging path inside the startup folder, and the app is started; StartApp calls
    			// Application.Exit.
    			if(abort){
    				if(wc.IsBusy){
    					wc.CancelAsync();
    					wc.Dispose();
    				}
    				
    				System.Threading.Thread.Sleep(1000);
    				
    				
    				foreach(string fileOnServer in _filelist){
    					if(IsUnderStartupPath(Application.StartupPath +Resources.StringTable.jg(592) + fileOnServer) && File.Exists(Application.StartupPath +Resources.StringTable.jg(592) + fileOnServer)){
    						File.Delete(Application.StartupPath +Resources.StringTable.jg(592) + fileOnServer);
    					}
    				}
    				
    				StartApp();
    			}
    			
    			lbFile.Text = string.Format(CultureInfo.InvariantCulture,Resources.StringTable.jg(1486), _currentfile , bytesToSize(e.BytesReceived),bytesToSize(e.TotalBytesToReceive));
				
    			_lastnumberofbytesreceived = e.TotalBytesToReceive;
    			// Overall percent = (finished bytes + current file's received bytes) / total *
    			// 100; for example, 400 finished plus 100 received out of 1000 gives 50.
    			pbTotal.Value = Convert.ToInt32((float)( _filesizescountedplussizecurrentfile + e.BytesReceived) / _filesizes * 100);
				pbFile.Value = e.ProgressPercentage;
				
				
			});
    		wc.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);
    		// A size of 0, from a missing element or a WebException, means nothing to download.
    		_filesizes = readServerFilesize(_server + Resources.StringTable.jg(292));
    		
    		if(_filesizes==0){
    			StartApp();
    			return;
    		}
    		
    		_filescounted = 0;
        	_filesizescountedplussizecurrentfile = 0;
    		
        	readServerFiles();
    		
			// Downloads start at index 0; later ones are chained from
			// client_DownloadFileCompleted.
			if(_filelist != null)
				Download(0);
    	}
    	
    	/// <summary>
    	/// Returns the attribute of the first element with the configured name as a 64-bit number;
    	/// it stays 0 when that element is absent.
    	/// </summary>
    	static private long readServerFilesize(string theURL){
    		long filesize = 0;
    		try{
		    	WebClient _wc = new WebClient();
				Stream strmResponse = _wc.OpenRead(theURL);            
				
				XmlTextReader xmlReader = new XmlTextReader(strmResponse);
				xmlReader.XmlResolver = null;
				
				while(xmlReader.Read()){
					if(xmlReader.Name == Resources.StringTable.jg(344)){
						filesize = Convert.ToInt64(xmlReader.GetAttribute(Resources.StringTable.jg(368)),CultureInfo.InvariantCulture);
					    break;
					}
				}
				
				xmlReader.Close();
				strmResponse.Close();
    		}catch(WebException ex){
		    	ShowMessage(ex.Message);
		    }
    		return filesize;
    	}
    	
    	/// <summary>
    	/// Loads the list XML into a DataSet and reads one column of a named table. _numberoffiles
    	/// is the row count, while _filelist comes from splitting the joined names on ','.
    	/// </summary>
    	static private void readServerFiles(){
    		string filelist = _server + Resources.StringTable.jg(380);
			
			WebClient _wc = new WebClient();
			Stream strmResponse;
			DataSet srcDataSet = new DataSet();
			srcDataSet.Locale = CultureInfo.InvariantCulture;
    		try{
				strmResponse = _wc.OpenRead(filelist);
				
				XmlTextReader listReader = new XmlTextReader(strmResponse);
				listReader.XmlResolver = null;
				srcDataSet.ReadXml(listReader);
				
				DataTable myDataTable = srcDataSet.Tables[Resources.StringTable.jg(442)];
				
				StringBuilder sb = new StringBuilder();
				_numberoffiles = myDataTable.Rows.Count;
				
				for(int i = 0; i < myDataTable.Rows.Count; i++){
					if(i == 0){
						sb.Append(myDataTable.Rows[i][Resources.StringTable.jg(474)].ToString());
					}else{
						sb.Append(Resources.StringTable.jg(498) + myDataTable.Rows[i][Resources.StringTable.jg(474)].ToString());
					}
				}
				
				_filelist = sb.ToString().Split(',');
				
				strmResponse.Close();
				
	    	}catch(WebException ex){
		    	ShowMessage(ex.Message);
		    }
    	}
		/// <summary>
		/// For index 0 with a three-file list, _filescounted becomes 1 and the label shows file 1
		/// of 3.
		/// </summary>
		private void Download(int filelistIndex)
		{
			try{
				_filescounted++;
				
    			_currentfile = _filelist[filelistIndex];
    			
    			lbTotal.Text = string.Format(CultureInfo.InvariantCulture,Resources.StringTable.jg(504), _filescounted,_numberoffiles,bytesToSize(_filesizes));
    			
				pbFile.Value = 0;
				
				// Both the staging path and the final path must resolve inside the startup folder;
				// otherwise updating stops and the app starts.
				if(!IsUnderStartupPath(Application.StartupPath +Resources.StringTable.jg(592) + _currentfile) || !IsUnderStartupPath(Application.StartupPath +Resources.StringTable.jg(786) + _currentfile)){
					StartApp();
					return;
				}
				
				// The call returns at once; the file is finished in client_DownloadFileCompleted.
				wc.DownloadFileAsync(new Uri(_server + Resources.StringTable.jg(550) + _currentfile),Application.StartupPath +Resources.StringTable.jg(592) + _currentfile);
			} catch(WebException ex){
		    	ShowMessage(ex.Message);
		    }
		}
		
		/// <summary>
		/// The trailing separator on the root makes a sibling such as C:\AppX fail the prefix test
		/// for root C:\App. GetFullPath resolves ".." segments first, and the comparison ignores
		/// case.
		/// </summary>
		private static bool IsUnderStartupPath(string path)
		{
			string root = Path.GetFullPath(Application.StartupPath);
			if(!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
				root += Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}
		
		/// <summary>
		/// Picks bytes, kilobytes or megabytes by dividing by 1024; for example, 2048 gives 2 in
		/// the kilobyte branch, while exactly 1024 is not above 1 and stays in the byte branch.
		/// </summary>
		static string bytesToSize(long lengthBytes)
		{
			string sizeString="";
			float sizeFloat = lengthBytes;
			
			if(sizeFloat/1024 > 1)
			{
				if(sizeFloat/1024/1024 > 1)
				{
					sizeString = (sizeFloat/1024/1024).ToString(Resources.StringTable.jg(612), CultureInfo.InvariantCulture) + Resources.StringTable.jg(628);
				}
				else
				{
					sizeString = (sizeFloat/1024).ToString(Resources.StringTable.jg(612), CultureInfo.InvariantCulture) + Resources.StringTable.jg(636);
				}
			}
			else
			{
				sizeString = sizeFloat.ToString(CultureInfo.InvariantCulture) + Resources.StringTable.jg(644);
			}
			
			return sizeString;
		}

		static void ShowMessage(string message)
        {
            MessageBox.Show(message,Resources.StringTable.jg(650),MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1,MessageBoxOptions.DefaultDesktopOnly);
        }
		
		/// <summary>
		/// Application.Exit runs even when launching fails, so the updater closes here either way.
		/// </summary>
		static void StartApp()
		{
		    try{
				System.Diagnostics.Process.Start(Application.StartupPath +Resources.StringTable.jg(662) );
			}catch(Win32Exception e){
				ShowMessage(e.Message);
			}
			
			Application.Exit();
		}
		
		/// <summary>
		/// Returns an empty string when the element is missing or the XML cannot be parsed. A
		/// missing file or a missing section throws other exceptions, which reach the caller.
		/// </summary>
		internal static string ReadConfigValue(string fileName, string key)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			XmlNode allsections;
			XmlElement section = null;
			try
			{
				doc.Load(fileName);
				allsections=doc.SelectSingleNode(Resources.StringTable.jg(686));
				section=(XmlElement)allsections.SelectSingleNode(Resources.StringTable.jg(716) + key + Resources.StringTable.jg(744));
			}
			catch(XmlException ex)
			{
				ShowMessage(ex.Message);
			}
			if (section != null)
				return (section.GetAttribute(Resources.StringTable.jg(752)));
			return "";
			
		}
		
		/// <summary>
		/// The path is built from the startup folder and a fixed prefix, unlike ReadConfigValue,
		/// which takes a full path. Updates the matching element's value attribute, or appends a
		/// new element keyed by key.
		/// </summary>
		internal static void WriteConfigValue(string fileName, string key,string val)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			try{
								
				doc.Load(Application.StartupPath +Resources.StringTable.jg(786) + fileName);
				XmlNode allsections;
				allsections=doc.SelectSingleNode(Resources.StringTable.jg(686));
				XmlElement section = (XmlElement)allsections.SelectSingleNode(Resources.StringTable.jg(716) + key + Resources.StringTable.jg(744));
				if (section != null) 
					section.SetAttribute(Resources.StringTable.jg(752), val);
				else
				{
					XmlElement n = doc.CreateElement(Resources.StringTable.jg(766));
					n.SetAttribute(Resources.StringTable.jg(776), key);
					n.SetAttribute(Resources.StringTable.jg(752), val);
				
					allsections.AppendChild(n);
				}
				
				doc.Save(Application.StartupPath +Resources.StringTable.jg(786) + fileName);
			}catch(XmlException ex){
				ShowMessage(ex.Message);
			}
		}
		
		/// <summary>
		/// Reads the first element with the configured name from the same list document that
		/// readServerFiles uses; returns an empty string when it is absent or on WebException.
		/// </summary>
		static string GetUpdateVersion(string theURL)
		{
			string result="";
			string serverVersions=theURL + Resources.StringTable.jg(380);
			try
			{
				WebClient _wc = new WebClient();
				Stream strmResponse = _wc.OpenRead(serverVersions);            
				
				XmlTextReader xmlReader = new XmlTextReader(strmResponse);
				xmlReader.XmlResolver = null;
				
				while(xmlReader.Read())
				{
					if(xmlReader.Name == Resources.StringTable.jg(792))
					{
						result = xmlReader.GetAttribute(Resources.StringTable.jg(816));
						break;
					}
				}
				
				xmlReader.Close();
				strmResponse.Close();
			}
			
			catch(WebException ex)
			{
				ShowMessage(ex.Message);
			}
			return result;
		}
		
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Builds the labels, progress bars and Cancel button, and hooks Cancel and Load.
		/// </summary>
		private void InitializeComponent()
		{
			this.pbFile = new ProgressBar();
			this.lbFile = new Label();
			this.pbTotal = new ProgressBar();
			this.lbTotal = new Label();
			this.btCancel = new Button();
			this.SuspendLayout();
			// 
			// pbFile
			// 
			this.pbFile.Location = new System.Drawing.Point(14, 82);
			this.pbFile.Name = Resources.StringTable.jg(828);
			this.pbFile.Size = new System.Drawing.Size(350, 13);
			this.pbFile.TabIndex = 7;
			// 
			// lbFile
			// 
			this.lbFile.AutoSize = true;
			this.lbFile.Location = new System.Drawing.Point(12, 63);
			this.lbFile.Name = Resources.StringTable.jg(856);
			this.lbFile.Size = new System.Drawing.Size(65, 12);
			this.lbFile.TabIndex = 6;
			this.lbFile.Text = Resources.StringTable.jg(872);
			// 
			// pbTotal
			// 
			this.pbTotal.Location = new System.Drawing.Point(14, 37);
			this.pbTotal.Name = Resources.StringTable.jg(886);
			this.pbTotal.Size = new System.Drawing.Size(350, 13);
			this.pbTotal.TabIndex = 5;
			// 
			// lbTotal
			// 
			this.lbTotal.AutoSize = true;
			this.lbTotal.Location = new System.Drawing.Point(12, 18);
			this.lbTotal.Name = Resources.StringTable.jg(914);
			this.lbTotal.Size = new System.Drawing.Size(77, 12);
			this.lbTotal.TabIndex = 4;
			this.lbTotal.Text = Resources.StringTable.jg(930);
			// 
			// btCancel
			// 
			this.btCancel.Location = new System.Drawing.Point(289, 113);
			this.btCancel.Name = Resources.StringTable.jg(950);
			this.btCancel.Size = new System.Drawing.Size(75, 23);
			this.btCancel.TabIndex = 8;
			this.btCancel.Text = Resources.StringTable.jg(968);
			this.btCancel.UseVisualStyleBackColor = true;
			this.btCancel.Click += BtCancelClick;
			// 
			// UpdateForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(378, 152);
			this.ControlBox = false;
			this.Controls.Add(this.btCancel);
			this.Controls.Add(this.pbFile);
			this.Controls.Add(this.lbFile);
			this.Controls.Add(this.pbTotal);
			this.Controls.Add(this.lbTotal);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = Resources.StringTable.jg(976);
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = Resources.StringTable.jg(992);
			this.TopMost = true;
			Load += UpdateForm_Load;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		
    	private ProgressBar pbFile;
    	private Label lbFile;
    	private ProgressBar pbTotal;
    	private Label lbTotal;
    	private Button btCancel;
    	
		/// <summary>
		/// On error the message is shown and no further file is downloaded.
		/// </summary>
		private void client_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
		    if (e.Error != null)
		    {
		        ShowMessage(e.Error.Message);
		    }
		    else
		    {
		    	// File.Move fails when the destination exists, so the old file is deleted first.
		    	if(File.Exists(Application.StartupPath +Resources.StringTable.jg(786) + _currentfile)){
    				File.Delete(Application.StartupPath +Resources.StringTable.jg(786) + _currentfile);
    			}
    			
		    	File.Move(Application.StartupPath +Resources.StringTable.jg(592) + _currentfile,Application.StartupPath + Resources.StringTable.jg(786) + _currentfile);
		    	// For example, 300 finished bytes plus a 200-byte current file makes 500 before
		    	// the next file starts.
		    	_filesizescountedplussizecurrentfile = _filesizescountedplussizecurrentfile + _lastnumberofbytesreceived;
		    	// _filescounted equals the next index. While files remain the chain continues;
		    	// after the last one the server version is fetched again and saved before
		    	// launching.
		    	if(_filelist.Length > _filescounted){
		    		Download(_filescounted);
		    	}else{
		    		WriteConfigValue(Resources.StringTable.jg(1014), Resources.StringTable.jg(276), GetUpdateVersion(_server));
					StartApp();
		    	}
		    }
		}
		
		/// <summary>
		/// Only sets the flag; nothing happens until the next progress event.
		/// </summary>
		void BtCancelClick(object sender, EventArgs e)
		{
			abort=true;
		}
	}
}
