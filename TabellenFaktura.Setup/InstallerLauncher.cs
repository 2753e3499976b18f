/*
 * Extracts an MSI package embedded as a manifest resource into a new temporary directory readable
 * only by the current user, SYSTEM and Administrators, checks its SHA-256 against
 * InstallerPayload, and passes it to Windows Installer with logging on. Switches choose install,
 * repair or uninstall and quiet mode. The MSI result becomes the exit code, any exception maps to
 * 1603, and the finally block removes the extracted file and directory.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

internal static class InstallerPayload
{
    internal const string Version = "1.6.0";
    /// <summary>
    /// Compared case-insensitively with the hex digest computed in Main, so it must match the
    /// embedded package exactly.
    /// </summary>
    internal const string Sha256 = "A30D8D1847326018DCD78F1B074C137842C4624CD4D6F70C8BB79E28A69D24C5";
}

internal static class InstallerLauncher
{
    const string FileName = "TabellenFaktura-" + InstallerPayload.Version + "-x64.msi";
    [DllImport("msi.dll", CharSet=CharSet.Unicode)] static extern uint MsiInstallProduct(string package, string properties);
    [DllImport("msi.dll")] static extern uint MsiSetInternalUI(uint level, ref IntPtr owner);
    [DllImport("msi.dll", CharSet=CharSet.Unicode)] static extern uint MsiEnableLog(uint mode, string path, uint attributes);
    [STAThread] static int Main(string[] args)
    {
        bool quiet=false;
        string action="install";
        string logPath=null;
        string workDir=null;
        bool actionSelected=false;
        try
        {
            for(int i=0;i<args.Length;i++)
            {
                string arg=args[i].ToLowerInvariant();
                if(arg=="/quiet"){quiet=true;}
                else if(arg=="/norestart"){}
                else if(arg=="/log" && i+1 < args.Length){ logPath=Path.GetFullPath(args[++i]); }
                else if(arg=="/install" || arg=="/repair" || arg=="/uninstall")
                {
                    // Any second action switch is rejected, even a repeat such as "/install
                    // /install".
                    if(actionSelected) throw new ArgumentException("Nur eine Setup-Aktion ist zulässig.");
                    actionSelected=true;
                    // Stripping the slash turns "/repair" into "repair", the form tested when
                    // building MSI properties; the default "install" adds none.
                    action=arg.Substring(1);
                }
                else { throw new ArgumentException("Unbekannte Setup-Option. Zulässig: /install, /repair, /uninstall, /quiet, /norestart und /log."); }
            }
            if(!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("TabellenFaktura benötigt eine 64-Bit-Ausgabe von Windows.");
            if(logPath==null) logPath=Path.Combine(Path.GetTempPath(),"TabellenFaktura-Setup-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".log");
            // Das Paket in ein eigenes, für den Benutzer, SYSTEM und
            // Administratoren zugängliches, privates Verzeichnis legen.
            workDir=Path.Combine(Path.GetTempPath(),"TabellenFaktura-Setup-"+Guid.NewGuid().ToString("N"));
            var access=new DirectorySecurity();
            // Blocks inherited rules and discards existing ones, so only the three explicit rules
            // below apply.
            access.SetAccessRuleProtection(true,false);
            foreach(var sid in new[]{WindowsIdentity.GetCurrent().User,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)})
                access.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
            // workDir is assigned before creation, so the finally block also tries cleanup when
            // creation fails.
            Directory.CreateDirectory(workDir,access);
            string msi=Path.Combine(workDir,FileName);
            using(Stream input=Assembly.GetExecutingAssembly().GetManifestResourceStream("TabellenFaktura.Installer.msi"))
            using(var output=new FileStream(msi,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                // The output file already exists at this point and is left for the finally block
                // to delete.
                if(input==null) throw new InvalidDataException("Das Installationspaket fehlt.");
                input.CopyTo(output);
            }
            // The open handle denies writers through hashing and installation, so the checked
            // bytes are the ones installed.
            using(var file=new FileStream(msi,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(var sha=SHA256.Create())
            {
                string digest=BitConverter.ToString(sha.ComputeHash(file)).Replace("-","");
                if(!string.Equals(digest,InstallerPayload.Sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Die Prüfsumme des Installationspakets stimmt nicht. Die EXE erneut von vendor-downloads.example herunterladen.");
                uint logResult=MsiEnableLog(0x3FFFu,logPath,0x0002u);
                if(logResult!=0) throw new IOException("Das Setup-Protokoll kann nicht geschrieben werden ("+logResult+").");
                IntPtr owner=IntPtr.Zero;
                // Level 2 shows no UI, level 5 the full UI.
                MsiSetInternalUI(quiet ? 2u : 5u,ref owner);
                // Restarts are always suppressed, which is why /norestart is accepted without its
                // own effect.
                string properties="REBOOT=ReallySuppress";
                if(action=="repair") properties+=" REINSTALL=ALL REINSTALLMODE=amus";
                if(action=="uninstall") properties+=" REMOVE=ALL";
                uint result=MsiInstallProduct(msi,properties);
                MsiEnableLog(0,null,0);
                // 1602 (user cancelled) and 3010 (success, restart needed) are not reported as
                // errors.
                if(!quiet && result!=0 && result!=1602 && result!=3010)
                    MessageBox.Show("Die Installation wurde nicht abgeschlossen (Fehler "+result+").\n\nProtokoll: "+logPath,"TabellenFaktura – Installation",MessageBoxButtons.OK,MessageBoxIcon.Error);
                return unchecked((int)result);
            }
        }
        catch(Exception ex){ if(!quiet) MessageBox.Show(ex.Message,"TabellenFaktura – Installation",MessageBoxButtons.OK,MessageBoxIcon.Error); return 1603; }
        finally
        {
            // The file goes first because a non-recursive Directory.Delete fails on a non-empty
            // directory; failures leave the directory behind.
            if(workDir!=null) try { File.Delete(Path.Combine(workDir,FileName)); Directory.Delete(workDir,false); } catch(IOException){} catch(UnauthorizedAccessException){}
        }
    }
}
