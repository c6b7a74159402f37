/*
 * Checks that a collector process and its data folder match the identity stored in binding.json in
 * the application base folder, then coordinates a reader handover through small JSON files in a
 * state folder. ValidateOwner must succeed first, because it fills CodeRoot, OwnerSid and
 * DataRoot, and AdoptOwner passes the first and last back into ValidateOwner to recheck a new
 * owner. Standby announces itself and then polls for an activation record. AdoptOwner reads a
 * handover record and swaps the watched parent process. All writes go through a delegate the
 * caller supplies.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;

internal static class MonitorPaths {
    internal static string DataRoot, OwnerSid, CodeRoot;
    /// <summary>
    /// The trailing backslash is trimmed so this value can equal the Path.Combine result that
    /// ValidateOwner compares it with.
    /// </summary>
    internal static string Cache { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'); } }
    internal static Dictionary<string, object> Read(string p){
        // A missing file, or one over 32768 bytes, raises IOException, which the Standby loop
        // swallows and retries.
        if(!File.Exists(p)||new FileInfo(p).Length>32768) throw new IOException("Missing bounded identity.");
        return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(p));
    }
    /// <summary>
    /// Produces uppercase hex without dashes, and it is compared with python_sha256 by exact string
    /// equality, so the stored value must use the same case.
    /// </summary>
    internal static string Hash(string p){using(var h=SHA256.Create()) using(var f=File.OpenRead(p)) return BitConverter.ToString(h.ComputeHash(f)).Replace("-","");}
    /// <summary>
    /// Walks from the full path up to the root, rejecting any existing ancestor that is a reparse
    /// point; ancestors that do not exist are skipped.
    /// </summary>
    internal static void AssertNoReparse(string path){
        var d=new DirectoryInfo(Path.GetFullPath(path));
        while(d!=null){ if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("Directory link rejected."); d=d.Parent; }
    }
    internal static void ValidateOwner(string code, string pidText, string data){
        AssertNoReparse(Cache);
        var b=Read(Path.Combine(Cache,"binding.json"));
        var privileged=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"MonitorPC","Privileged");
        string sid=Convert.ToString(b["sid"]); string root=Path.Combine(privileged,sid);
        SecurityIdentifier admins=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
        if(!string.Equals(Cache,root,StringComparison.OrdinalIgnoreCase) || !Directory.GetAccessControl(Cache).GetOwner(typeof(SecurityIdentifier)).Equals(admins))
            throw new InvalidOperationException("Privileged cache is not administrator owned.");
        CodeRoot=Convert.ToString(b["code_root"]);
        if(!string.Equals(Path.GetFullPath(code),CodeRoot,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unregistered editable source.");
        AssertNoReparse(code);
        // int.Parse throws FormatException on a non-numeric pid before any process lookup.
        int pid=int.Parse(pidText); string exe=Path.Combine(code,"runtime","python","pythonw.exe");
        if(Hash(exe)!=Convert.ToString(b["python_sha256"])) throw new InvalidOperationException("Runtime differs from trusted binding.");
        // GetProcessById throws ArgumentException when no process has this id, which stops
        // validation before the WMI query.
        using(Process.GetProcessById(pid))
        using(ManagementObject mo=new ManagementObject("Win32_Process.Handle='"+pid+"'")){
            mo.Get(); var p=Convert.ToString(mo["ExecutablePath"]); var c=Convert.ToString(mo["CommandLine"]);
            var sidResult=mo.InvokeMethod("GetOwnerSid",null,null); OwnerSid=Convert.ToString(sidResult["Sid"]);
            // A nonzero ReturnValue means GetOwnerSid failed; the command line must also contain
            // the monitor.py path under the code folder.
            if(Convert.ToUInt32(sidResult["ReturnValue"])!=0||OwnerSid!=Convert.ToString(b["sid"])||!string.Equals(p,exe,StringComparison.OrdinalIgnoreCase)||!c.Contains(Path.Combine(code,"monitor.py")))
                throw new InvalidOperationException("Collector identity differs.");
        }
        using(var profile=new ManagementObject("Win32_UserProfile.SID='"+OwnerSid+"'")){ profile.Get();
            string expected=Path.Combine(Convert.ToString(profile["LocalPath"]),"AppData","Local","MonitorPC","Data");
            if(!string.Equals(Path.GetFullPath(data),expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Data does not belong to collector user.");
        }
        // DataRoot is assigned before its reparse check, so it is already set even if that check
        // throws.
        DataRoot=data; AssertNoReparse(data);
    }
    /// <summary>
    /// An ArgumentException from the lookup means no such process, which counts as exited.
    /// </summary>
    internal static bool Exited(int pid){try{using(Process p=Process.GetProcessById(pid)) return p.HasExited;}catch(ArgumentException){return true;}}
    internal static void Standby(string nonce,int owner,string state,Action<string,object> atomic){
        // A malformed nonce throws FormatException here, before any standby record is written.
        Guid.Parse(nonce);
        atomic(Path.Combine(state,"reader-standby.json"),new{pid=Process.GetCurrentProcess().Id,owner_pid=owner,nonce=nonce,sensor_open=true});
        DateTime deadline=DateTime.UtcNow.AddMinutes(10);
        while(DateTime.UtcNow<deadline){
            if(Exited(owner))throw new InvalidOperationException("Standby collector exited.");
            // Only IOException and KeyNotFoundException lead to a retry; a missing file or missing
            // key waits 100 ms, while a malformed value such as a non-numeric pid propagates.
            try{var activation=Read(Path.Combine(state,"activate.json"));
                // Age is in seconds: with at = 1000.0 and a current time of 1012.5, age is 12.5,
                // which passes the check of 0 or more and under 30.
                double age=(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000.0)-Convert.ToDouble(activation["at"]);
                if(Convert.ToString(activation["nonce"])==nonce&&Convert.ToInt32(activation["pid"])==owner&&age>=0&&age<30&&
                    Exited(Convert.ToInt32(activation["previous_owner_pid"]))&&Exited(Convert.ToInt32(activation["previous_reader_pid"])))return;
            }catch(IOException){}catch(KeyNotFoundException){}
            Thread.Sleep(100);
        }
        throw new TimeoutException("Sensor standby expired; hardware never opened.");
    }
    /// <summary>
    /// Any exception, including a failed ValidateOwner, is swallowed and reported as false with the
    /// ref arguments left unchanged.
    /// </summary>
    internal static bool AdoptOwner(ref Process parent,ref int parentId,ref DateTime started,string state,Action<string,object> atomic){
        try{var h=Read(Path.Combine(state,"reader-handover.json"));
        double age=(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000.0)-Convert.ToDouble(h["at"]);
        int next=Convert.ToInt32(h["next_pid"]);
        // The record must name the current parent as previous, name a different next pid, and be
        // at most 30 seconds old.
        if(Convert.ToInt32(h["previous_pid"])==parentId&&next!=parentId&&age>=0&&age<=30){
            ValidateOwner(CodeRoot,next.ToString(),DataRoot);var candidate=Process.GetProcessById(next);
            // Comparing the start time with next_born rejects a pid that now belongs to a
            // different process than the one recorded.
            long born=candidate.StartTime.ToUniversalTime().ToFileTimeUtc();
            if(born!=Convert.ToInt64(h["next_born"])){candidate.Dispose();return false;}
            // The owner file is written and the old parent disposed only after the candidate has
            // passed every check, so a failed adoption leaves the current owner intact.
            atomic(Path.Combine(state,"reader-owner.json"),new{
                pid=Process.GetCurrentProcess().Id,parent_pid=next,parent_born=born,
                sensor_open=true,at=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000.0});
            // started receives the local StartTime, while born and the owner file use UTC
            // FILETIME.
            parent.Dispose();parent=candidate;parentId=next;started=candidate.StartTime;return true;
        }}catch{}
        return false;
    }
}
