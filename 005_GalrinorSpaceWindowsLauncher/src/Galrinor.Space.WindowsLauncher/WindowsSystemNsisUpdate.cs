/*
 * Helpers that decide whether the launcher manages an all-users NSIS installation, and that read,
 * compare and build the key/value records of a system NSIS update. Paths are compared through
 * SamePath and values are read through Get, which gives null for missing keys. Read returns an
 * empty case-insensitive map instead of failing. Complete turns a transaction and its result into
 * the record that ends it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
namespace Galrinor.Space.WindowsLauncher {
internal static class WindowsSystemNsisUpdate {
 internal const string ResultFileName="system-nsis-update.ini";
 internal const string RepairExecutable=".galrinor-system-update-repair-required.exe";
 public static bool IsSystemInstallation(string launcherDirectory,string expectedSystemDirectory,string marker) {return SamePath(launcherDirectory,expectedSystemDirectory)&&marker!=null&&IsSystemMarker(marker);}
 /// <summary>
 /// A system install uses state.system.ini. If that file is missing and the older state.ini names
 /// the same directory with apply mode nsis, that file is used instead.
 /// </summary>
 public static string ResolveUserStatePath(string directory,bool systemInstallation,string installDirectory) {
  string systemState=Path.Combine(directory,systemInstallation?"state.system.ini":"state.ini");
  if(!systemInstallation||File.Exists(systemState))return systemState;
  string legacy=Path.Combine(directory,"state.ini");var values=Read(legacy);
  return SamePath(Get(values,"installDir"),installDirectory)&&Get(values,"applyMode")=="nsis"?legacy:systemState;
 }
 /// <summary>
 /// The directories must match and the user state must be in NSIS mode. A marker, when present,
 /// decides; without one, the user state's systemNsisUpdate flag of "1" decides.
 /// </summary>
 public static bool IsSystemContext(string launcherDirectory,string expectedSystemDirectory,IDictionary<string,string> stable,IDictionary<string,string> user,string marker) {
  if(!SamePath(launcherDirectory,expectedSystemDirectory)||!SamePath(Get(stable,"installDir"),Get(user,"installDir"))||Get(user,"applyMode")!="nsis")return false;
  if(marker!=null)return IsSystemMarker(marker);return Get(user,"systemNsisUpdate")=="1";
 }
 /// <summary>
 /// The whole marker must be the single-key JSON {"installType":"system"}, with optional whitespace
 /// around its tokens.
 /// </summary>
 public static bool IsSystemMarker(string marker){return marker!=null&&marker.Length<1024&&Regex.IsMatch(marker,@"^\s*\{\s*""installType""\s*:\s*""system""\s*\}\s*$");}
 /// <summary>
 /// The receipt must carry the system flag and NSIS mode, and its start time must parse. The start
 /// time is then compared as raw text, not as an instant. Release ids match when both are missing,
 /// because Get returns null for both.
 /// </summary>
 public static bool Matches(IDictionary<string,string> receipt,IDictionary<string,string> state) {
  DateTime start;return Get(receipt,"systemNsisUpdate")=="1"&&Get(receipt,"applyMode")=="nsis"&&Get(state,"applyMode")=="nsis"&&
   SamePath(Get(receipt,"installDir"),Get(state,"installDir"))&&!String.IsNullOrWhiteSpace(Get(receipt,"targetVersion"))&&
   Get(receipt,"targetVersion")==Get(state,"targetVersion")&&DateTime.TryParse(Get(receipt,"applyStartedAt"),out start)&&Get(receipt,"applyStartedAt")==Get(state,"applyStartedAt")&&Get(receipt,"releaseId")==Get(state,"releaseId");
 }
 /// <summary>
 /// Any result other than the four listed throws InvalidDataException. The copy is
 /// case-insensitive. repair-required keeps that status and points appExecutable at the repair
 /// name; every other result sets status to idle.
 /// </summary>
 public static Dictionary<string,string> Complete(IDictionary<string,string> transaction,string result) {
  if(result!="installed"&&result!="cancelled"&&result!="failed-recoverable"&&result!="repair-required")throw new InvalidDataException("System 更新结果无效。");
  var values=new Dictionary<string,string>(transaction,StringComparer.OrdinalIgnoreCase);
  values["systemNsisUpdate"]="1";values["systemNsisResult"]=result;values["status"]=result=="repair-required"?"repair-required":"idle";
  if(result=="repair-required")values["appExecutable"]=RepairExecutable;
  values["updatedAt"]=DateTime.UtcNow.ToString("o");return values;
 }
 /// <summary>
 /// Returns an empty map for a missing file, a file over 64 KiB, a reparse point or any read error.
 /// </summary>
 public static Dictionary<string,string> Read(string path) {try {var info=new FileInfo(path);if(!info.Exists||info.Length>65536||(info.Attributes&FileAttributes.ReparsePoint)!=0)return new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);return new Dictionary<string,string>(KeyValueFile.Read(path),StringComparer.OrdinalIgnoreCase);} catch(Exception){return new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);}}
 public static string Get(IDictionary<string,string> values,string key){string value;return values.TryGetValue(key,out value)?value:null;}
 /// <summary>
 /// Blank or invalid paths never match. Full paths are compared without trailing separators and
 /// ignoring case, so "C:\App\" matches "c:\app".
 /// </summary>
 public static bool SamePath(string left,string right){if(String.IsNullOrWhiteSpace(left)||String.IsNullOrWhiteSpace(right))return false;try{string l=Path.GetFullPath(left).TrimEnd('\\','/'),r=Path.GetFullPath(right).TrimEnd('\\','/');return String.Equals(l,r,StringComparison.OrdinalIgnoreCase);}catch(Exception){return false;}}
}
}
