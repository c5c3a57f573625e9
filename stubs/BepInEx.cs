// Stand-in for the BepInEx plug-in loader: the plug-in attribute, the plug-in base with its config file and console logger, and config entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx {
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin:Attribute {
 public BepInPlugin(string GUID,string Name,string Version){this.GUID=GUID;this.Name=Name;this.Version=Version;}
 public string GUID{get;}public string Name{get;}public string Version{get;}
}
public abstract class BaseUnityPlugin:MonoBehaviour {
 protected BaseUnityPlugin(){var info=(BepInPlugin)Attribute.GetCustomAttribute(GetType(),typeof(BepInPlugin));Config=new ConfigFile(Path.Combine("BepInEx","config",info.GUID+".cfg"));Logger=new ManualLogSource(info.Name);}
 public ConfigFile Config{get;}
 protected ManualLogSource Logger{get;}
}
public sealed class ManualLogSource {
 readonly string _source;
 public ManualLogSource(string source)=>_source=source;
 public void LogInfo(object data)=>Console.WriteLine($"[Info   :{_source}] {data}");
 public void LogError(object data)=>Console.WriteLine($"[Error  :{_source}] {data}");
}
}
namespace BepInEx.Configuration {
public sealed class ConfigFile {
 readonly Dictionary<string,string> _saved=new();readonly List<(string Section,string Key,string Description,Func<string> Value)> _entries=new();
 public string ConfigFilePath{get;}
 public ConfigFile(string path){
  ConfigFilePath=Path.GetFullPath(path);if(!File.Exists(path))return;string section="";
  foreach(var line in File.ReadAllLines(path).Select(l=>l.Trim()))
   if(line.StartsWith("["))section=line.Trim('[',']');
   else if(!line.StartsWith("#")&&line.Contains('=')){var pair=line.Split(new[]{'='},2);_saved[section+"."+pair[0].Trim()]=pair[1].Trim();}
 }
 public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,string description)=>Bind(section,key,defaultValue,new ConfigDescription(description));
 public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,ConfigDescription configDescription){
  var value=defaultValue;
  // Only types that Convert.ChangeType handles load from the file here. An enum setting throws
  // InvalidCastException, which is not caught, whereas BepInEx converts enums with its own type
  // converters.
  if(_saved.TryGetValue(section+"."+key,out var text))try{value=(T)Convert.ChangeType(text,typeof(T),CultureInfo.InvariantCulture);}catch(FormatException){}
  var entry=new ConfigEntry<T>(this,configDescription,value);
  // Binding the same section and key twice adds a second entry and a second file line in this
  // stub, whereas BepInEx returns the entry already bound.
  _entries.Add((section,key,configDescription.Description,()=>Convert.ToString(entry.Value,CultureInfo.InvariantCulture)));Save();return entry;
 }
 internal void Save(){
  Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
  File.WriteAllLines(ConfigFilePath,_entries.GroupBy(e=>e.Section).SelectMany(g=>new[]{"["+g.Key+"]"}.Concat(g.SelectMany(e=>new[]{"## "+e.Description,e.Key+" = "+e.Value(),""}))));
 }
}
public sealed class ConfigEntry<T> {
 readonly ConfigFile _file;readonly ConfigDescription _description;T _value;
 internal ConfigEntry(ConfigFile file,ConfigDescription description,T value){_file=file;_description=description;_value=Clamp(value);}
 public event EventHandler SettingChanged;
 public T Value{get=>_value;set{value=Clamp(value);if(Equals(value,_value))return;_value=value;_file.Save();SettingChanged?.Invoke(this,EventArgs.Empty);}}
 T Clamp(T value)=>_description.AcceptableValues is {} range?(T)range.Clamp(value):value;
}
public sealed class ConfigDescription {
 public ConfigDescription(string description,AcceptableValueBase acceptableValues=null){Description=description;AcceptableValues=acceptableValues;}
 public string Description{get;}public AcceptableValueBase AcceptableValues{get;}
}
public abstract class AcceptableValueBase {public abstract object Clamp(object value);}
public sealed class AcceptableValueRange<T>:AcceptableValueBase where T:IComparable {
 readonly T _min,_max;
 public AcceptableValueRange(T minValue,T maxValue){_min=minValue;_max=maxValue;}
 public override object Clamp(object value)=>((T)value).CompareTo(_min)<0?_min:((T)value).CompareTo(_max)>0?_max:value;
}
}
