/*
 * Creates or deletes an IIS virtual directory under an Active Directory Services path, or adds and
 * removes MIME map entries, while the w3svc service is stopped. Main reads optional -debug and
 * -verbose flags, then positional arguments, expands the IISDefault placeholder in the parent
 * path, and returns silently unless w3svc can be queried. Each operation runs inside the same
 * sequence: C1ServiceManager records the current service status and stops the service, the
 * operation runs, then the recorded status is restored. Errors reach the user through message
 * boxes only when the shared static verbose flag is set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using System.DirectoryServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace C1VirtualDirectory
{
	class C1VirtualDirectory
	{
		// Consts for identifying directories in AD
		private const string virDirType = "IIsWebVirtualDir";
		// place holder for command-line arg to identify the
		// default IIS root in Active directory
		private const string iisdefString = "IISDefault";

		/// <summary>
		/// Set once by Main before any operation; only the catch blocks of CreateVirtualDirectory
		/// and DeleteVirtualDirectory read it, so ManageMimeMap failures are never reported.
		/// </summary>
		private static bool verbose = false;

		static void Main(string[] args)
		{
			int arg_idx = 0;
			
			string createdelete, parent, nameDirectory, realPath, vdirProps;
			// need to check optional verbose/debug flags first in order
			// to identify the argument offsets properly
			if (args.Length < 1) 
			{
				usage(null);
				return;
			}
			else
			{
				// The flags are matched only at fixed leading positions and in this order, so
				// "-debug" must come before "-verbose"; in the reverse order the second flag is
				// read as the operation name.
				if (args.Length > arg_idx && args[arg_idx] == "-debug") 
				{
					++arg_idx;
					System.Diagnostics.Debugger.Break();
				}
				if (args.Length > arg_idx && args[arg_idx] == "-verbose") 
				{
					++arg_idx;
					verbose = true;
				}
			}
	
			// mimemap specific
			string mimeop = null, mimeEntry = null;
			
			// Each positional slot becomes null when the arguments run out. For example "-verbose
			// create IISDefault Foo C:\x default" starts at index 1 and gives createdelete
			// "create", parent "IISDefault", nameDirectory "Foo", realPath "C:\x" and vdirProps
			// "default".
			createdelete = args.Length > arg_idx ? args[arg_idx] : null; 
			++arg_idx;
			parent = args.Length > arg_idx  ? args[arg_idx] : null;
			++arg_idx;
			nameDirectory = args.Length > arg_idx ? args[arg_idx] : null;
			++arg_idx;
			realPath = args.Length > arg_idx ? args[arg_idx] : null;
			++arg_idx;
			vdirProps = args.Length > arg_idx ? args[arg_idx] : null;

			if (parent != null)
			{
				int iisdef;
				// find the IISDefault keyword in the parent
				// replace with "IIS://localhost/W3SVC/1/Root",
				// or with "IIS://localhost/MimeMap" for mimemap
				string iisRoot = "IIS://localhost/" + (createdelete == "mimemap" ? "MimeMap" : "W3SVC/1/Root");
				// IndexOf is case-insensitive but Replace is not, so the exact matched spelling is
				// copied out and replaced. The loop repeats until no spelling remains, handling
				// mixed-case repeats such as "iisdefault/IISDefault". It ends because neither root
				// string contains the placeholder.
				do
				{
					iisdef = parent.IndexOf(iisdefString, StringComparison.OrdinalIgnoreCase);
					if (iisdef >= 0)
					{
						string matchedStr = parent.Substring(iisdef, iisdefString.Length);
						parent = parent.Replace(matchedStr, iisRoot);
					}
				} while (iisdef >= 0);
			}
				
			string iisStatus = null;			

			try
			{
				iisStatus = C1ServiceManager.CurrentStatus(".", "w3svc");
			}
			catch
			{
				iisStatus = null;
			}
			
			// CurrentStatus returns null when the controller cannot be built, and
			// "InvalidServiceObject" when Status cannot be read. Either case exits without showing
			// usage or any message.
			if ( iisStatus == null || iisStatus == "InvalidServiceObject")
			{
				// this should fail gracefully.
				return;
			}
			
			if ( createdelete == "create")
			{
				// The aliases are matched case-insensitively and replace the whole string, so
				// "Default" yields the read-and-script pair that CreateVirtualDirectory later
				// splits on ';'.
				if ( vdirProps != null && vdirProps.ToLower() == "default")
					vdirProps = "AccessRead=true;AccessScript=true";
				else if ( vdirProps != null && vdirProps.ToLower() == "defaultwrite")
					vdirProps = "AccessRead=true;AccessWrite=true;AccessScript=false";


				if ( parent != null && nameDirectory != null && realPath != null)
				{
					// Stop w3svc service and create the virtual directory
					// iisreset and iisntsvr are chatty
					try
					{
						// The returned string is the status before stopping, not after. A null
						// result, from any exception, skips the operation completely and leaves
						// the service untouched.
						iisStatus = C1ServiceManager.StopServiceAndSavePreviousStatus(".", "w3svc");
					}
					catch
					{
						iisStatus = null;
					}
					
					if (iisStatus != null)
					{
						// The bool result is not examined; the service status is restored whether
						// or not creation succeeded.
						C1VirtualDirectory.CreateVirtualDirectory(parent, nameDirectory, realPath, vdirProps);
						C1ServiceManager.RestorePreviousStatus(".", "w3svc", iisStatus);	
					}
				}
				else
				{
					usage("Invalid call, parent, vdirname and dirpath are not optional");
				}
			}
			else if ( createdelete == "delete")
			{
				if ( parent != null && nameDirectory != null)
				{
					// Stop w3svc service and delete the virtual directory
					// iisreset and iisntsvr are chatty
					try
					{
						iisStatus = C1ServiceManager.StopServiceAndSavePreviousStatus(".", "w3svc");
					}
					catch
					{
						iisStatus = null;
					}
					
					if ( iisStatus != null)
					{
						// realPath is optional here; when it is null the OS directory is left in
						// place.
						C1VirtualDirectory.DeleteVirtualDirectory(parent, nameDirectory, realPath);
						C1ServiceManager.RestorePreviousStatus(".", "w3svc", iisStatus);
					}
				}
				else
				{
					usage("Invalid call, parent and vdirname are not optional");
				}
			}
			else if ( createdelete == "mimemap")
			{
				if ( parent != null && nameDirectory != null && realPath != null)
				{
					// For mimemap the third and fourth slots are reused: vdirname becomes the
					// operation ("add" or "delete") and dirname becomes the entry list.
					mimeop = nameDirectory;
					mimeEntry = realPath;
					
					// Stop w3svc service and update the mime map
					// iisreset and iisntsvr are chatty
					try
					{
						iisStatus = C1ServiceManager.StopServiceAndSavePreviousStatus(".", "w3svc");
					}
					catch
					{
						iisStatus = null;
					}
					
					if ( iisStatus != null)
					{
						C1VirtualDirectory.ManageMimeMap(parent, mimeop, mimeEntry);
						C1ServiceManager.RestorePreviousStatus(".", "w3svc", iisStatus);
					}					
				}
				else
				{
					usage("Invalid call, parent, mimeop and mimeentry are not optional");
				}
			}
			else usage(null);

		}

		private static void outmessage(string text)
		{
			MessageBox.Show(text);
		}

		private static void usage(string marg)
		{
			string strVersion = 
				System.Reflection.Assembly.GetExecutingAssembly().FullName.Split(",=".ToCharArray())[2];
			
			string ver = "(Version: " + strVersion + ")";
			
			string msg = 
				"C1VirtualDirectory.exe [create|delete|mimemap] parent vdirname dirname [vdirprops]\r\n"
				+ ver + "\r\n\r\n"
				+ "Create or delete a virtual directory for IIS, and the associated OS directory.\r\n\r\n"
				+ "parent    - Name of the parent directory in URI format."
				+ "  For IIS default root, use"
				+ "\r\n    \"IISDefault\" and the parent is set to \"IIS://localhost/W3SVC/1/Root\"\r\n"
				+ "\r\n    In the case of mimemap, the default string is \"IIS://localhost/MimeMap\"\r\n"
				+ "\r\nvdirname  - Name of the new virtual directory.  This will be used as both"
				+ " the virtual directory name and the AppFriendlyname of the"
				+ "\r\n    application node created.\r\n"
				+ "\r\n    In the case of mimemap, vdirname is interpretted as a command to add/delete mime types.\r\n"
				+ "\r\ndirname   -  Absolute file system fullpath of the directory to which the virtual "
				+ "directory will be associated.  e.g. - C:\\DirPath"
				+ "\r\n"
				+ "\r\n    In the case of mimemap, dirname is a list of mimemap entries, separated by commas or semicolons.  A mimemap entry takes the form"
				+ "\r\n    of .extension=type, e.g.:  .oc2=data/c1chartx,.oc3=data/c1chart3dx"
				+ "\r\n"
				+"\r\nvdirprops - A string of properties and values to be set for a new virtual directory."
				+ "  At present, only boolean and string values"
				+ "\r\nare supported.  Following are known and relevent properties:"
				+ "\r\n"
				+ "\r\n\t\tAccessRead=true"
				+ "\r\n\t\tAccessWrite=true"
				+ "\r\n\t\tAccessScript=true"
				+ "\r\n\t\tAccessExecute=true"
				+ "\r\n\t\tAuthNTLM=true"
				+ "\r\n\t\tEnableDefaultDoc=true"
				+ "\r\n\t\tEnableDirBrowsing=false"
				+ "\r\n\t\tDefaultDoc=true"
				+ "\r\n"
				+ "\r\n    Multiple property values can be set by separating them with commas or semicolons."
				+ "  If vdirprops is set to the values on the left,"
				+ "\r\n    then values are reset to the values on the right"
				+ "\r\n"
				+ "\r\n         Default\t\tAccessRead=true,AccessScript=true"
				+ "\r\n         DefaultWrite\t\tAccessRead=true,AccessWrite,AccessScript=false"
				+ "\r\n"
				+ "\r\n Examples:"
				+ "\r\n    C1VirtualDirectory.exe create iisdefault WebChart8 "
				+ "\"C:\\VelteNor\\WebChart 8.0\" default"
				+ "\r\n    C1VirtualDirectory.exe create IIS://localhost/W3SVC/1/Root "
				+ "WebChart8 \"C:\\VelteNor\\WebChart 8.0\" AccessRead=true,AccessScript=true"
				+ "\r\n"
				+ "\r\n    C1VirtualDirectory.exe delete iisdefault WebChart8 "
				+ "\"C:\\VelteNor\\WebChart 8.0\" default"
				+ "\r\n    C1VirtualDirectory.exe delete IIS://localhost/W3SVC/1/Root "
				+ "WebChart8 \"C:\\VelteNor\\WebChart 8.0\""
				+"\r\n"
				+"\r\n    C1VirtualDirectory.exe mimemap iisdefault add .oc2=data/c1chartx,.oc3=data/c1chart3dx"
				+"\r\n    C1VirtualDirectory.exe mimemap iisdefault delete .oc2=data/c1chartx,.oc3=data/c1chart3dx"
				+"\r\n"
				;

			// A caller-supplied error line is placed above the general help text, separated by a
			// blank line.
			string message = marg ==  null ? msg : marg + "\r\n\r\n" + msg; 
			outmessage(message);

		}

		/// <summary>
		/// Returns true when every step succeeds and false on the first exception. An existing
		/// virtual directory of the same name is reused and its settings are overwritten rather
		/// than rejected.
		/// </summary>
		public static bool CreateVirtualDirectory(string parent, string nameDirectory, string realPath, string propertyValues)
		{
			bool bRet = true;
			DirectoryEntry pVirDir =  null;
			DirectoryEntry vDir = null;

			try
			{	
				// obtain parent 
				pVirDir = new DirectoryEntry(parent);
				pVirDir.RefreshCache ();

				// Check to see if the directory object exists
				try
				{
					// Children.Find throws when no child matches, so the exception is treated the
					// same as a missing entry and leads to creation below.
					vDir = pVirDir.Children.Find	(nameDirectory, virDirType);
				}
				catch
				{
					vDir = null;
				}

				if (vDir == null)
				{
					// if the target folder doesn't already exist, create one
					vDir = pVirDir.Children.Add(nameDirectory, virDirType);
					// The new entry is committed first so it exists in the metabase before Path,
					// the application settings and the extra properties are written.
					vDir.CommitChanges();
				}

				// make sure the local OS directory is available
				if (Directory.Exists(realPath) == false)
				{
					// CreateDirectory also creates any missing parent folders, so a deep path such
					// as C:\a\b\c needs no earlier setup.
					Directory.CreateDirectory(realPath);
				}


				// Set paths
				vDir.Properties["Path"].Value = realPath;

				// Setup Application Status [AppCreate2()];
				vDir.Invoke("AppCreate2", 2);

				// Make us an app node. [application start path]
				vDir.Properties["AppFriendlyName"][0] = nameDirectory;

				// process the propertyValues string
				if (propertyValues != null)
				{
					// Commas and semicolons are both separators, and empty pieces such as those
					// from ";;" are dropped.
					string[] splitProps = propertyValues.Split(",;".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
					foreach (string prop in splitProps)
					{
						string[] val = prop.Trim().Split('=');
						// Pieces without exactly one '=' are skipped silently, so "AccessWrite"
						// alone or "a=b=c" sets nothing.
						if (val != null && val.Length == 2)
						{
							string pName = val[0].Trim();
							string pVal = val[1].Trim();
							// Only the lowercase words become booleans; "True" is stored as the
							// string "True". Any other value, such as "DefaultDoc=index.htm", is
							// written as a string.
							if ( pVal == "true" || pVal == "false")
							{
								bool pValBool = (pVal == "true");
								vDir.Properties[pName][0] = pValBool;
							}
							else	// assume string value
							{
								vDir.Properties[pName][0] = pVal;
							}
						}
					}
				}
				

				// Commit the change
				vDir.CommitChanges();
				// The child is committed before the parent so the parent's save includes the
				// completed child.
				pVirDir.CommitChanges();
			}
			catch(Exception err)
			{
				// false when it fails
				bRet = false;

				if (verbose == true)
				{
					string errmsg = err.Message + "\r\n\r\n" + err.StackTrace;
					C1VirtualDirectory.outmessage(errmsg);
				}
			}
			finally
			{
				// Both entries are closed even after a failure partway through, since either may
				// have been opened before the exception.
				if (vDir != null)
				{
					vDir.Close();
				}

				if (pVirDir != null)
				{
					pVirDir.Close();
				}
			}

			return bRet;
			
		}

		public static void DeleteVirtualDirectory(string parent, string nameDirectory, string realPath)
		{
			DirectoryEntry pVirDir =  null;
			DirectoryEntry vDir = null;
			
			try
			{	
				// obtain parent 
				pVirDir = new DirectoryEntry(parent);
				pVirDir.RefreshCache ();

				// When the name is absent Find throws, which lands in the catch below; with
				// verbose off a missing directory is therefore silent.
				vDir = pVirDir.Children.Find	(nameDirectory, virDirType);
				if (vDir != null)
				{
					pVirDir.Children.Remove(vDir);
					pVirDir.CommitChanges();
				}
			}
			catch (Exception err)
			{
				if (verbose == true)
				{
					string errmsg = err.Message + "\r\n\r\n" + err.StackTrace;
					C1VirtualDirectory.outmessage(errmsg);
				}
			}
			finally
			{
				if (pVirDir != null)
				{
					pVirDir.Close();
				}
			}

			// This runs outside the try above, so the OS directory is deleted recursively even
			// when the IIS entry could not be removed. Any file-system error is swallowed.
			if ( realPath != null)
			{
				try
				{
					if (Directory.Exists(realPath) == true)
					{
						Directory.Delete(realPath, true);
					}
				}
				catch
				{
				}
			}
		}


		/// <summary>
		/// Lets each object held in a MimeMap property be read and written as an extension and type
		/// pair through dispatch ids 4 and 5.
		/// </summary>
		[ComImport, Guid("9036B027-A780-11D0-9B3D-0080C710EF95"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
		public interface IISMimeType
		{
			[DispId(4)]
			string MimeType
			{
				[MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
				[return: MarshalAs(UnmanagedType.BStr)]
				get;
				[MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
				[param: In, MarshalAs(UnmanagedType.BStr)]
				set;
			}

			[DispId(5)]
			string Extension
			{
				[MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
				[return: MarshalAs(UnmanagedType.BStr)]
				get;
				[MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
				[param: In, MarshalAs(UnmanagedType.BStr)]
				set;
			}
		}
		
		/// <summary>
		/// Adds entries missing from the parent's MimeMap or removes entries already present; an
		/// add for an existing extension and a delete for an absent one do nothing. mimeop must not
		/// be null, because ToLower is called before the try block.
		/// </summary>
		public static void ManageMimeMap(string parent, string mimeop, string mimeEntry)
		{
			if ( mimeEntry == null)
				return;

			// Without RemoveEmptyEntries, "a,,b" yields an empty piece; the '=' check below skips
			// it.
			string[] newMimeMapEntries = mimeEntry.Split(",;".ToCharArray());
			
			if ( newMimeMapEntries == null || newMimeMapEntries.Length == 0)
				return;

			// cheapo enum istead of fancy one w/ explicit cast
			bool add = mimeop.ToLower() == "add";
			bool delete = mimeop.ToLower() == "delete";

			try
			{
				// retrieve and modify Parents MimeMapping collection to suit criteria
				DirectoryEntry parentDE = new DirectoryEntry(parent);
				PropertyValueCollection mimeMappings = parentDE.Properties["MimeMap"];

				// retrieve System MimeMapping collection.
				// we will use it to determine if mime type exists at server instance level
				DirectoryEntry serverDE = new DirectoryEntry("IIS://localhost/MimeMap");
				PropertyValueCollection serverMimeEntries = serverDE.Properties["MimeMap"];

				// construct a dictionary of current entries by extension
				Dictionary<string, object> parentMMDict = new Dictionary<string, object>();
				// Dictionary.Add throws if the parent already holds two entries with the same
				// extension; the outer catch then returns without changes.
				foreach (object obj in mimeMappings)
				{
					IISMimeType mimeobj = (IISMimeType)obj;
					string ext = mimeobj.Extension;
					parentMMDict.Add(ext, mimeobj);
				}

				bool updated = false;
				int systempos = 0;
					
				// process arg
				foreach (string str in newMimeMapEntries)
				{
					// The whole pair is lowercased, so lookups match only extensions stored in
					// lowercase, and new MIME types are written in lowercase too.
					string[] mimetypepair = str.ToLower().Split('=');
					if (mimetypepair != null && mimetypepair.Length == 2)
					{
						// does the extension already exist
						// delete / add parentMMDict and 
						if (parentMMDict.ContainsKey(mimetypepair[0]))
						{
							if (delete == true)
							{
								updated = true;
								object parmimemap = parentMMDict[mimetypepair[0]];
								mimeMappings.Remove(parmimemap);
								parentMMDict.Remove(mimetypepair[0]);
							}
						}
						else
						{
							// New entries take their objects from the server-level list in order,
							// overwriting extension and type; once systempos reaches that list's
							// Count, further adds are skipped.
							if (add == true && systempos < serverMimeEntries.Count)
							{
								updated = true;
								
								IISMimeType item = (IISMimeType)serverMimeEntries[systempos++];
								item.Extension = mimetypepair[0];
								item.MimeType = mimetypepair[1];
								
								mimeMappings.Add(item);
								// The new extension is recorded so that a repeat later in the same
								// argument list is treated as already present.
								parentMMDict.Add(mimetypepair[0], item);
							}
						}
					}
				}

				// The parent is committed only when something changed, and only once for the whole
				// list.
				if (updated == true)
				{
					parentDE.CommitChanges();
				}
			}
			catch
			{
				return;
			}				
		}
		
		// a class that simply encapsulates the servicecontroller class and add some timeout functionality
		public class C1ServiceManager : ServiceController
		{

			/// <summary>
			/// Only the machine and service names are stored; the service is first queried when
			/// Status is read.
			/// </summary>
			public C1ServiceManager(string machineName, string serviceName)
			{
				this.MachineName = machineName;
				this.ServiceName = serviceName;
			}

			/// <summary>
			/// Upper bound for both waits: StopService waits for Stopped and StartService for
			/// Running. Exceeding it throws inside their try blocks, so the method returns false.
			/// </summary>
			private TimeSpan _timeout = TimeSpan.FromSeconds(15);

			public bool IsServiceRunning
			{
				get { return (this.Status == ServiceControllerStatus.Running); }
			}

			public bool IsServiceStopped
			{
				get { return (this.Status == ServiceControllerStatus.Stopped); }
			}

			/// <summary>
			/// Returns true when the service is not running, whatever its state. It returns false
			/// when a running service cannot be stopped, when Stop fails, or when Stopped is not
			/// reached within _timeout.
			/// </summary>
			public bool StopService()
			{
				bool bRet = true;
				if (this.IsServiceRunning == true)
				{
					bRet = false;
					
					if ( this.CanStop == true)
					{
						try
						{
							this.Stop();
							this.WaitForStatus(ServiceControllerStatus.Stopped, _timeout);
							bRet = this.IsServiceStopped;
						}
						catch
						{
						}
					}
				}
				
				return bRet;
			}

			/// <summary>
			/// Acts only on a fully stopped service, so a paused one is left as is and reported as
			/// true. Failure to start or to reach Running within _timeout returns false.
			/// </summary>
			public bool StartService()
			{
				bool bRet = true;
				if (this.IsServiceStopped)
				{
					try
					{
						bRet = false;
						this.Start();
						this.WaitForStatus(ServiceControllerStatus.Running, _timeout);
						bRet = this.IsServiceRunning;
					}
					catch
					{
					}
				}
				return bRet;
			}

			/// <summary>
			/// Reading Status throws for a service that cannot be found; the fixed text
			/// "InvalidServiceObject" is returned instead, and Main treats it as an unusable
			/// service.
			/// </summary>
			public string StatusString
			{
				get
				{
					string ret = "InvalidServiceObject";
					
					try
					{
						ret = this.Status.ToString();
					}
					catch
					{
					}
					
					return ret;
				}
			}

			public static bool StartService(string machineName, string serviceName)
			{
				C1ServiceManager scm = new C1ServiceManager(machineName, serviceName);
				return scm.StartService();
			}

			public static bool StopService(string machineName, string serviceName)
			{
				C1ServiceManager scm = new C1ServiceManager(machineName, serviceName);
				return scm.StopService();
			}

			public static string CurrentStatus (string machineName, string serviceName)
			{
				C1ServiceManager scm;
				string ret;
				try
				{
					scm = new C1ServiceManager(machineName, serviceName);
					ret = scm.StatusString;
				}
				catch
				{
					ret = null;
				}

				return ret;
			}

			/// <summary>
			/// Unlike CurrentStatus, this lets a failed Status read throw to the caller. The
			/// StopService result is not checked, so the caller only learns the earlier state.
			/// </summary>
			public static string StopServiceAndSavePreviousStatus (string machineName, string serviceName)
			{
				C1ServiceManager scm = new C1ServiceManager(machineName, serviceName);
				string ret;
				ret = scm.Status.ToString();
				scm.StopService();
				return ret;
			}

			public static string StartServiceAndSavePreviousStatus (string machineName, string serviceName)
			{
				C1ServiceManager scm = new C1ServiceManager(machineName, serviceName);
				string ret;
				ret = scm.Status.ToString();
				scm.StartService();
				return ret;
			}

			/// <summary>
			/// Matches the exact enum names produced by StopServiceAndSavePreviousStatus. Only
			/// "Running" and "Stopped" cause an action; any other recorded state, such as "Paused",
			/// leaves the service as it is now.
			/// </summary>
			public static void RestorePreviousStatus (string machineName, string serviceName, string previousStatus)
			{
				if (previousStatus == ServiceControllerStatus.Running.ToString())
					StartService(machineName, serviceName);
				else if (previousStatus == ServiceControllerStatus.Stopped.ToString())
					StopService(machineName, serviceName);
			}

		}
	}
}
