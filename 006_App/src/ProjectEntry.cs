/*
 * Models a project entry for JSON serialization, keeping its main path absolute and deciding
 * equality by exact type, stored path and name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

internal class ProjectEntry
{
	[JsonProperty("Name")]
	public string Name
	{
		get
		{
			return this.name;
		}
		set
		{
			this.name = value;
		}
	}

	[JsonProperty("Path")]
	public string Path
	{
		get
		{
			return System.IO.Path.GetFullPath(this.path);
		}
		set
		{
			// Relative input resolves against the current directory at set time; GetFullPath
			// throws on null or empty input.
			this.path = System.IO.Path.GetFullPath(value);
		}
	}

	[JsonProperty("Paths")]
	public string[] Paths
	{
		get
		{
			return this.paths;
		}
		set
		{
			this.paths = value;
		}
	}

	[JsonProperty("Icon")]
	public Uri Icon
	{
		get
		{
			return this.icon;
		}
		set
		{
			this.icon = value;
		}
	}

	public IEnumerable<string> EnumeratePaths()
	{
		// Path is read first, so a null stored path throws on the first enumeration.
		yield return this.Path;
		if (this.Paths != null)
		{
			string[] array = this.Paths;
			for (int i = 0; i < array.Length; i++)
			{
				yield return array[i];
			}
		}
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		// The exact type check keeps subclass instances unequal.
		if (this.GetType() != obj.GetType())
		{
			return false;
		}
		return this.EqualsCore((ProjectEntry)obj);
	}

	private bool EqualsCore(ProjectEntry other)
	{
		// Ordinal, case-sensitive comparison; Paths and Icon are ignored.
		if (!string.Equals(this.path, other.path))
		{
			return false;
		}
		return string.Equals(this.Name, other.Name);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			// Uses the same two fields as EqualsCore, so equal entries hash alike.
			return ((this.path != null) ? this.path.GetHashCode() : 0) * 397 ^ ((this.Name != null) ? this.Name.GetHashCode() : 0);
		}
	}

	private string path;

	private string name;

	private string[] paths;

	private Uri icon;
}
