// Stand-in for the framework's System.Management (WMI), which Mono does not implement. It answers only
// "SELECT CommandLine FROM Win32_Process WHERE ProcessId = N", from /proc/N/cmdline.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
  public class ManagementObjectSearcher : IDisposable
  {
    private readonly int _processId;

    public ManagementObjectSearcher(string queryString)
    {
      var match = Regex.Match(queryString, @"^SELECT CommandLine FROM Win32_Process WHERE ProcessId = (\d+)$");
      if (!match.Success)
      {
        throw new NotSupportedException(queryString);
      }

      _processId = int.Parse(match.Groups[1].Value);
    }

    /// <summary>
    /// One object for a running process; none for a process that is gone.
    /// </summary>
    public ManagementObjectCollection Get()
    {
      var result = new List<ManagementBaseObject>();
      try
      {
        var arguments = File.ReadAllText("/proc/" + _processId + "/cmdline").TrimEnd('\0').Split('\0');
        result.Add(new ManagementBaseObject("CommandLine", string.Join(" ", arguments)));
      }
      catch (IOException)
      {
      }

      return new ManagementObjectCollection(result);
    }

    public void Dispose()
    {
    }
  }

  public class ManagementObjectCollection : IEnumerable, IDisposable
  {
    private readonly IEnumerable<ManagementBaseObject> _objects;

    internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> objects)
    {
      _objects = objects;
    }

    public IEnumerator GetEnumerator()
    {
      return _objects.GetEnumerator();
    }

    public void Dispose()
    {
    }
  }

  public class ManagementBaseObject
  {
    private readonly string _name;
    private readonly object _value;

    internal ManagementBaseObject(string name, object value)
    {
      _name = name;
      _value = value;
    }

    public object this[string propertyName]
    {
      get { return propertyName == _name ? _value : null; }
    }
  }
}
