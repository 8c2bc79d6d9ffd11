using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace Garletor.Tools.TaskRunner
{
	/// <summary>
	/// Determines certain values used to decide wich tasks should be run.
	/// </summary>
	internal class Variables
	{
        /// <summary>
        /// CSIDL values are passed to SHGetSpecialFolderPath; 0x17 and 0x19 select the all-users
        /// Start Menu Programs and Desktop folders.
        /// </summary>
        const int CSIDL_COMMON_PROGRAMS = 0x0017;
        const int CSIDL_COMMON_DESKTOPDIRECTORY = 0x0019;		
        [DllImport("shell32.dll")]
        public static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);
        /// <summary>
        /// Buffers for SHGetSpecialFolderPath must hold at least MAX_PATH characters, which is why
        /// each StringBuilder is created with this capacity.
        /// </summary>
        const int MAX_PATH = 260;

		// See http://msdn.microsoft.com/en-us/library/ms724958(vs.85).aspx
        [DllImport("kernel32.dll")]
        public static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);
        [DllImport("kernel32.dll")]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);
        internal const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
        internal const ushort PROCESSOR_ARCHITECTURE_IA64 = 6;
        internal const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
        internal const ushort PROCESSOR_ARCHITECTURE_UNKNOWN = 0xffff;

        /// <summary>
        /// Field order and widths must match the native SYSTEM_INFO layout exactly, because the
        /// struct is filled by reference through P/Invoke.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEM_INFO
        {
            /// WORD->unsignedShort
            public ushort processorArchitecture;
            /// WORD->unsignedShort
            private ushort reserved;

            /// DWORD->unsignedInt
            public uint pageSize;

            /// LPVOID->void*
            public IntPtr minimumApplicationAddress;

            /// LPVOID->void*
            public IntPtr maximumApplicationAddress;

            /// DWORD_PTR->unsignedInt
            public IntPtr activeProcessorMask;

            /// DWORD->unsignedInt
            public uint numberOfProcessors;

            /// DWORD->unsignedInt
            public uint processorType;

            /// DWORD->unsignedInt
            public uint allocationGranularity;

            /// WORD->unsignedShort
            public ushort processorLevel;

            /// WORD->unsignedShort
            public ushort processorRevision;
        }
		
		private static bool _IsWindows64;
		
        /// <summary>
        /// Static and filled once by Init; a second Init call would throw, since Add rejects keys
        /// that already exist.
        /// </summary>
        private static Dictionary<string, Object> _Variables = new Dictionary<string, object>();
		
		/// <summary>
		/// Returns a Dictionary containing the variables.
		/// </summary>
		public static Dictionary<string,Object> List
		{
			get{return _Variables;}
		}
		
		const string _LatestMtCoreVersion = "{5B2C86E5-EF04-47A7-BCF7-9DDA6456A43F}";
		const string _LatestTradosStudioVersion = "{399F2130-59E1-11DF-9F46-8091DFD72085}";

		/// <summary>
		/// Determines the values of variables used throughout this utility's operation.
		/// </summary>
		public static void Init()
		{				
			// Must run before any registry lookup, because GetKey and GetAlternateKey read
			// _IsWindows64 to pick the Wow6432Node view.
			DetermineWindowsArchitecture();
			
			string system32Folder = System.Environment.GetFolderPath(Environment.SpecialFolder.System);
			_Variables.Add("System32Folder", system32Folder);
			
			// The Windows folder itself, "C:\Windows", the parent of system32.
			string windowsFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.Windows);
			_Variables.Add("WindowsFolder", windowsFolder);
			
			//.NET
			string dotNetFolder = windowsFolder + @"\Microsoft.NET\Framework\v2.0.50727";
			_Variables.Add("DotNetFolder", dotNetFolder);

			//DESKTOP
			string desktop = System.Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			_Variables.Add("DesktopFolder",desktop);
			
			//QUICK LAUNCH
			string userAppFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			string quickLaunch = userAppFolder + @"\Microsoft\Internet Explorer\Quick Launch";
			_Variables.Add("QuickLaunchFolder", quickLaunch);
			
            StringBuilder path = new StringBuilder(MAX_PATH); 
            SHGetSpecialFolderPath(IntPtr.Zero, path, CSIDL_COMMON_PROGRAMS, false);
			_Variables.Add("StartMenuPrograms",path.ToString());
			
            path = new StringBuilder(MAX_PATH); 
            SHGetSpecialFolderPath(IntPtr.Zero, path, CSIDL_COMMON_DESKTOPDIRECTORY, false);
			_Variables.Add("CommonDesktopFolder",path.ToString());

			//Det. installed app versions...
			DetermineInstalledVersions();

			//Det. installed app paths...
			if(GetCondition("Is2007Installed")) Get2007Path();
			if(GetCondition("Is2009Installed")) Get2009Paths();
			if(GetCondition("IsStudio2009Installed")) GetStudio2009Paths();
			
			DetermineActiveVersion();

			DetermineTemplateFolder();
			
			DetermineToolFolder();
			
			// Overrides are read last so that values in variables.xml replace any detected value
			// of the same name.
			ReadOverrides();
		}
		
		/// <summary>
		/// Determines whether windows is 64 bit and whether it is Vista or later.
		/// http://www.codeproject.com/KB/cs/DetectProcessorArchitecture.aspx
		/// </summary>
		public static void DetermineWindowsArchitecture()
		{
            SYSTEM_INFO sysinfo = new SYSTEM_INFO();
			
			// GetNativeSystemInfo is used only on version 5.1 and later; there it reports the real
			// architecture even to a 32-bit process under WOW64.
			if(System.Environment.OSVersion.Version.Major > 5 || 
			   (System.Environment.OSVersion.Version.Major == 5 && System.Environment.OSVersion.Version.Minor >= 1)) //XP works fine too
			{
                GetNativeSystemInfo(ref sysinfo);
            }
            else
            {
                GetSystemInfo(ref sysinfo);
            }
            switch (sysinfo.processorArchitecture)
            {
                case PROCESSOR_ARCHITECTURE_IA64:
                case PROCESSOR_ARCHITECTURE_AMD64:
                    _IsWindows64 = true;
                    break;
                default:
                    _IsWindows64 = false;
                    break;
            }
			
			// IsVista is true for any major version above 5, so later Windows versions count as
			// well.
			_Variables.Add("IsWindows64", _IsWindows64);
			_Variables.Add("IsVista", System.Environment.OSVersion.Version.Major > 5);
		}
		
		/// <summary>
		/// Gets the value (true or false) of a variable not a condition per se.
		/// </summary>
		/// <param name="name">Name of variable we want to get the value of.</param>
		/// <returns>Value of the variable chosen (Boolean) or false if said variable doesn't exist.</returns>
		public static bool GetCondition(string name)
		{
			// Missing and non-bool values both return false, so a string override such as "true"
			// from variables.xml reads as false here.
			if(!_Variables.ContainsKey(name))
				return false;
			
			if(! (_Variables[name] is bool))
				return false;
			
			return (bool)_Variables[name];
		}
		
		/// <summary>
		/// Gets the value of a variable, name must be a string enclose in ## (del2007 > #del2007#).
		/// </summary>
		/// <param name="name">Name of the var, must be in #delimiters#</param>
		/// <returns></returns>
		public static string GetString(string name)
		{
			// Names without a leading '#' are returned unchanged as literals; a '#'-prefixed name
			// that is unknown or not a string gives null.
			if(!name.StartsWith("#"))
				return name;

			name = name.Trim(new char[]{'#'});
						
			if(!_Variables.ContainsKey(name))
				return null;
			
			if(! (_Variables[name] is string))
				return null;
			
			return (string)_Variables[name];
		}
		
		/// <summary>
		/// Determines our current architecture (32x or 64x) and gets a key from the right place in the registry
		/// per this architecture and {path}
		/// </summary>
		/// <param name="root">Registry.Classes.Root, Registry.CurrentUser etc.</param>
		/// <param name="path">What key we want to get (path)</param>
		/// <returns>Registry key structure of the path given, right location in HR depending on architecture determined</returns>
		private static RegistryKey GetKey(RegistryKey root, String path)
		{
			// Only the first match is rewritten: "SOFTWARE" takes precedence, and CLSID is
			// redirected only when no SOFTWARE segment is present.
			if(_IsWindows64)
			{
				//In both SOFTWARE\ and CLSID\ keys, they go under a 32 bit shell in 64bit windows versions
				if(path.Contains("SOFTWARE")) path = path.Replace("SOFTWARE","SOFTWARE\\Wow6432Node");
				else if(path.Contains("CLSID")) path = path.Replace("CLSID","Wow6432Node\\CLSID");
			}
			
			// Returns null when the key does not exist; callers test for null.
			return root.OpenSubKey(path);
		}
		
		/// <summary>
		/// Gets any Alternate Registry Key (depending what Root says)
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		private static AlternateRegistryKey GetAlternateKey(String path)
		{
			if(_IsWindows64)
			{
				//In both SOFTWARE\ and CLSID\ keys, they go under a 32 bit shell in 64bit windows versions
				if(path.Contains("SOFTWARE")) path = path.Replace("SOFTWARE","SOFTWARE\\Wow6432Node");
				else if(path.Contains("CLSID")) path = path.Replace("CLSID","Wow6432Node\\CLSID");
			}
			
			// Paths here carry a hive prefix such as "HKCR\" or "HKLM\", unlike GetKey, which
			// takes the root separately.
			return AlternateRegistryKey.GetAlternateRegistryKey(path);
		}
		
		/// <summary>
		/// Determines what versions of mt and studio are installed on this machine.
		/// </summary>
		private static void DetermineInstalledVersions()
		{
			//--Core Versions

			_Variables.Add("LatestMtCoreVersion", _LatestMtCoreVersion);
			_Variables.Add("LatestTradosStudioVersion", _LatestTradosStudioVersion);

			string[] mt2007Guids = new string[] {"8302F817-9F82-40F2-8149-8BB50B0250F7"};
			// Each probe returns the first GUID from its list with an uninstall key, or null; list
			// order therefore sets which GUID is reported.
			string mt2007Guid = FindInstalledVersion(mt2007Guids);
			_Variables.Add("Is2007Installed", ! (null == mt2007Guid));

			string[] core2009Guids = new string[] {"A1CC3003-50E3-4EBA-965A-377250B576BF", "5E457532-09EF-4D2C-8574-9E0DBF99517A","A2708255-0507-47E0-899F-833873FB52ED", "801EDE5B-25A5-448d-9976-D6ECDCCC5A0E", "97070B79-35ED-49B8-9E0D-4C775A9D190D"};
			string core2009Guid = FindInstalledVersion(core2009Guids);
			
			_Variables.Add("Is2009Installed", ! (null == core2009Guid));
			_Variables.Add("IsCore2009Installed", ! (null == core2009Guid));
			if(! (null == core2009Guid))
				_Variables.Add("MtStudioVersion", core2009Guid);

			//Studio

			string[] trados2007Guids = new string[] {"43BD0C58-6E6E-4500-AFB0-263423319604",
													 "69C76448-D4B8-4886-A848-61CD4EB4B2C7",
													 "BC6C48CB-07BA-405A-B3FB-888DFD1C9527"};
			string trados2007Guid = FindInstalledVersion(trados2007Guids);
			_Variables.Add("IsTrados2007Installed", ! (null == trados2007Guid));

			string[] studio2009Guids = new string[] {"399F2130-59E1-11DF-9F46-8091DFD72085",
													 "BAAF7A03-3BD2-4FF0-9D76-DFBA6C56D0C9",
													 "DAA0BDAC-17F5-4158-AD06-494A462A3805",
													 "75A5F04E-B259-4007-9DAF-C559A6DB178B"};
			string studio2009Guid = FindInstalledVersion(studio2009Guids);
			
			_Variables.Add("IsStudio2009Installed", ! (null == studio2009Guid));
			if(! (null == studio2009Guid))
				_Variables.Add("TradosStudioVersion", studio2009Guid);

			
			// Core counts as installed when either the core products or Studio is found.
			_Variables["IsCore2009Installed"] = GetCondition("IsCore2009Installed") || ! (null == studio2009Guid);
			
			if(GetCondition("IsTrados2007Installed"))
			{
				RegistryKey key = Registry.ClassesRoot.OpenSubKey("Interface\\{8F774319-F2A6-4958-A513-D4ABF13C0D4B}\\TypeLib");
				if(!(null == key))
				{
					// Reads the key's default value; the TIP is flagged only when it matches this
					// exact type library GUID, otherwise the variable is never added.
					string typeLibGuid = key.GetValue("").ToString();
					
					if(typeLibGuid == "{DCA57907-F18F-4468-90FB-CE756069DD80}")
						_Variables["TradosTipRegistrationDetected"] = true;
				}
			}
			
		}
		
		/// <summary>
		/// Passes through an array of GUID's and looks each one up in the uninstall registry keys.
		/// </summary>
		/// <param name="productIds"></param>
		/// <returns>The GUID of the 1st GUID installed in the local machine, or null if not.</returns>
		private static string FindInstalledVersion(string[] productIds)
		{
			// Lookups go through GetKey, so on 64-bit Windows they search the 32-bit uninstall
			// branch.
			RegistryKey key = null;
			foreach(string guid in productIds)
			{
				key = GetKey(Registry.LocalMachine,
				                       "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{" + guid + "}");
				if(key !=  null)
				{
					key.Close();
					return guid;
				}
			}
			
			return null;
		}
		
		/// <summary>
		/// Determines which is the latest MultiTerm version (2007 vs 2009)
		/// </summary>
		private static void DetermineActiveVersion()
		{
			RegistryKey curVerKey = GetKey(Registry.ClassesRoot,"MultiTermIX.Application\\CurVer");
			if(null == curVerKey)
				return;
			
			string version = null;
			string curVer = curVerKey.GetValue("").ToString();
			
			// IndexOf returns -1 when "Application." is absent, and -1 + 12 makes the cut start at
			// 11; for "MultiTermIX.Application.8" the result is "8".
			int index = curVer.IndexOf("Application.")+12;
			
			version = curVer.Substring(index);	
			
			if(null != version)
			{
				if(version.StartsWith("8."))
					_Variables.Add("ActiveVersion","2009");
				else if(version == "1")
					_Variables.Add("ActiveVersion","2007");
			}
		}
		
		private static void Get2007Path()
		{
			string installPath = "";
			
			RegistryKey mt2007 = GetKey(Registry.LocalMachine,"SOFTWARE\\Trados\\MultiTerm");
			if(!(null == mt2007))
			{
				object mt2007Path = mt2007.GetValue("InstallPathClient");
				if(!(null == mt2007Path))
				{
					installPath = mt2007Path.ToString();
					// Drops the last character of InstallPathClient, for example a trailing
					// backslash, so the "\\..." joins below form a single separator.
					installPath = installPath.Substring(0, installPath.Length -1);
				}
			}
			// Always added; left empty when the registry value is absent, in which case the
			// File.Exists probes below test relative paths.
			_Variables.Add("Mt2007InstallFolder", installPath);
			
			if(File.Exists(installPath + "\\Extract\\MultiTerm Extract.exe"))
				_Variables.Add("Is2007ExtractInstalled", true);

			if(File.Exists(installPath + "\\Convert\\Trados.MultiTerm.Conversion.Host.exe"))
				_Variables.Add("Is2007ConvertInstalled", true);

            if(File.Exists(installPath + "\\MultiTermHTMLControl.dll"))
                _Variables.Add("Is2007AdministratorInstalled", true);
		}
		
		private static void Get2009Paths()
		{
			string installPath = "";
			string version = "";
			
			//MtAssemblyPath
			AlternateRegistryKey coreClsidAssemblyKey = null;
			// CLSIDs are tried in order; the first that resolves sets the version label: SP4, then
			// MT SP3, then Studio SP3.
			coreClsidAssemblyKey = GetAlternateKey(@"HKCR\CLSID\{1E2B61CC-D2B3-4821-B1D1-3324C678BF97}\InprocServer32");
			
			if(null == coreClsidAssemblyKey)
			{
				coreClsidAssemblyKey = GetAlternateKey(@"HKCR\CLSID\{AA4CB820-AF6B-4966-B572-3856852B833F}\InprocServer32");

				if(null == coreClsidAssemblyKey)
				{
					coreClsidAssemblyKey = GetAlternateKey(@"HKCR\CLSID\{E05C07B2-BD97-434E-9EFF-FA40FD1DCE78}\InprocServer32");
					if(!(null == coreClsidAssemblyKey))
						version = "Studio SP3";
				}
				else //detects SP3 of MT
				{
					version = "MT SP3";
				}
			}
			else
			{
				version = "SP4"; //detects SP4 of MT and Studio
			}
			
			if(!(null == coreClsidAssemblyKey))
			{
				object coreClsidAssembly = coreClsidAssemblyKey.GetValue("CodeBase");
				if(!(null == coreClsidAssembly))
				{
					installPath = coreClsidAssembly.ToString();
					installPath = installPath.Replace('/','\\');
					
					//file:\\C:\Program Files (x86)\GARLETOR\MultiTerm 2009
					if(installPath.StartsWith("file:"))
					{
						installPath = installPath.Substring(5);
						installPath = installPath.Trim(new char[]{'\\'});
					}
					installPath = installPath.Substring(0, installPath.LastIndexOf("\\"));
				}
			}

			if("" != version)
				_Variables.Add("Core2009InstalledVersion", version);
			
			if("" != installPath)
				_Variables.Add("Core2009InstallFolder", installPath);

			string mtFolder = "";
			AlternateRegistryKey mtKey = AlternateRegistryKey.GetAlternateRegistryKey(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\105192BEA8539E65791ED756B561EC7F");
			if(!(null == mtKey))
			{
				object mtPath = mtKey.GetValue("235754E5FE90C2D45847E9D0FB9915A7");
				if(! (null == mtPath))
				{
					mtFolder = mtPath.ToString();
					// The component value is a file path; removing the file name leaves its
					// folder.
					mtFolder = mtFolder.Substring(0, mtFolder.LastIndexOf('\\'));
					
					_Variables.Add("Mt2009InstallFolder", mtFolder);
				}
			}
			
			if(File.Exists(mtFolder + "\\Extract\\MultiTerm Extract.exe"))
				_Variables.Add("Is2009ExtractInstalled", true);
			
			if(File.Exists(mtFolder + "\\Convert\\Trados.MultiTerm.Conversion.Host.exe"))
				_Variables.Add("Is2009ConvertInstalled", true);
			
			//2009 Common Folder (MT Data used for studio 09, hq 08 and sp3 09 installs)
			string commonFiles = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
			string mtCommon = commonFiles + "\\GARLETOR\\MultiTerm8";
			_Variables.Add("Mt2009CommonFolder", mtCommon);
		}
		
		private static void GetStudio2009Paths()
		{
			// Depends on TradosStudioVersion, which is set only when IsStudio2009Installed is
			// true, the condition Init checks before calling this.
			RegistryKey studio2009 = GetKey(Registry.LocalMachine,"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{"+_Variables["TradosStudioVersion"] + "}");
			_Variables.Add("Studio2009InstallFolder", studio2009.GetValue("InstallLocation"));
			
			// Mt2009CommonFolder is added here only when Get2009Paths did not run, so the two
			// never add the key twice.
			if(!GetCondition("Is2009Installed"))
			{
				//2009 Common Folder (MT Data used for studio 09, hq 08 and sp3 09 installs)
				string commonFiles = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
				string mtCommon = commonFiles + "\\GARLETOR\\MultiTerm8";//always this version
				_Variables.Add("Mt2009CommonFolder", mtCommon);
				//MT isn't installed but without it Core2009 is available for tasks...
				_Variables["IsCore2009Installed"] = true;
			}
		}
		
		/// <summary>
		/// Determines the apropiate startup folder for word templates (MT Tip, MT Tool Plugin).
		/// </summary>
		private static void DetermineTemplateFolder()
		{
			string templateFolder = null;
			string folderRegFormat = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Microsoft Office\Office{0}\STARTUP";
			string folderUserFormat = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Microsoft\Word\STARTUP";
			string officeRegFormat = @"SOFTWARE\Microsoft\Office\{0}.0\Word\InstallRoot";
			string officeOptionsFormat = @"SOFTWARE\Microsoft\Office\{0}.0\Word\Options";

			_Variables.Add("WordTemplateUserFolder", folderUserFormat);

			// Office 8 through 14 are checked; a version is skipped unless HKLM has a Word
			// InstallRoot key with a Path value.
			for(int version = 8; version <= 14; version++)
			{
				templateFolder = null;
				
				string folderArch = folderRegFormat.Replace("{0}", version.ToString());
				string officeArch = officeRegFormat.Replace("{0}", version.ToString());
				RegistryKey officeKey = Registry.LocalMachine.OpenSubKey(officeArch);
				if(null == officeKey)
					continue;
				
				object wordPath = officeKey.GetValue("Path");
				officeKey.Close();
				if(null == wordPath)
					continue;
				

				officeArch = officeOptionsFormat.Replace("{0}", version.ToString());
				officeKey = Registry.CurrentUser.OpenSubKey(officeArch);

				if(!(null == officeKey))
				{
					object userFolder = officeKey.GetValue("STARTUP-PATH");
					officeKey.Close();
					
					if(!(null == userFolder))
					{
						// A STARTUP-PATH set by the user in Word takes precedence over the default
						// Program Files startup folder.
						templateFolder = userFolder.ToString();//If exists use the one set in word, else def for architecture
					}
				}
				
				if(null == templateFolder)
				{
					templateFolder = folderArch;
				}

				_Variables.Add("Word" + version  + "TemplateFolder", templateFolder);
			}
		}
		
		private static void DetermineToolFolder()
		{
			_Variables.Add("SideBySideFolder", System.Windows.Forms.Application.StartupPath);
		}

		private static void ReadOverrides()
		{
			string filename = @".\variables.xml";

			if (!File.Exists(filename))
				return;

			XmlDocument doc = new XmlDocument();
			// A null resolver stops the loader from fetching external DTDs or entities while
			// reading the file.
			doc.XmlResolver = null;
			try
			{
				doc.Load(filename);

				XmlNodeList variables = doc.SelectNodes("//variable");
				foreach ( XmlNode variable in variables )
				{
					// A variable element missing Name or Value throws here; the catch then shows a
					// message and leaves the remaining entries unapplied.
					string name = variable.Attributes["Name"].Value;
					string value = variable.Attributes["Value"].Value;
					
					// The indexer overwrites or adds, and values are always stored as strings, so
					// GetCondition treats the overridden name as false.
					_Variables[name] = value;
				}
			}
			catch(Exception ex)
			{
				// Load and parse errors are reported to the user and never rethrown, so setup
				// carries on with the detected values.
				MessageBox.Show(ex.Message, "Errors in variable.xml file", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
}
