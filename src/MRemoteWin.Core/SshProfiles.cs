using System;
using System.Collections.Generic;
using MRemoteWin;

namespace MRemoteWin.Core;

/// <summary>Named SSH settings a connection can take a copy of.</summary>
public sealed record SshProfile(Guid Id, string Name, SshOptions Settings);

/// <summary>The SSH profiles, kept as a JSON file.</summary>
public sealed class SshProfileLibrary(string path, Backups? backups)
{
    /// <summary>The profiles in the file, read now. An unreadable file throws.</summary>
    public IReadOnlyList<SshProfile> Profiles => JsonListFile.Load<SshProfile>(path);

    /// <summary>Saves a copy of the settings as a new profile, or in place of the profile
    /// <paramref name="replace"/>; returns the profile's id.</summary>
    public Guid Save(string name, SshOptions settings, Guid? replace = null)
    {
        // Trimmed first, so a name of blanks counts as missing.
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException(Strings.SshProfileNameMissing, nameof(name));
        // Read afresh on each save, so profiles saved by another window since the list was loaded
        // are kept.
        var profiles = JsonListFile.Load<SshProfile>(path);
        // A copy of the settings record, so reassigning the caller's properties later does not
        // reach the saved profile.
        var profile = new SshProfile(replace ?? Guid.NewGuid(), name, settings with { });
        if (replace is null) profiles.Add(profile);
        else
        {
            // Another window may have deleted it since the list was shown.
            var index = profiles.FindIndex(p => p.Id == replace);
            if (index < 0) throw new System.IO.IOException(Strings.SshProfilesChanged);
            profiles[index] = profile;
        }
        JsonListFile.Save(path, profiles, backups);
        return profile.Id;
    }

    public void Delete(Guid id)
    {
        var profiles = JsonListFile.Load<SshProfile>(path);
        // An unknown id leaves the file untouched.
        if (profiles.RemoveAll(p => p.Id == id) > 0) JsonListFile.Save(path, profiles, backups);
    }
}
