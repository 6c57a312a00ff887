/*
 * Installs, detects and removes a small FiveM resource that links a running server to the editor.
 * It writes three plain Lua files under the server's resources folder and a marked block in
 * server.cfg, and it can strip both out again. The folder search walks up from a starting folder,
 * then down with a shared folder budget, to find server roots, and it can also find a named
 * resource inside a server. StateOf compares the version marker in the installed manifest with
 * Version, and counts the resource as installed only when the config block is present too.
 * AddToConfig and RemoveFromConfig keep the rest of the config text and its line-ending style.
 */
using System.Text.RegularExpressions;

namespace NodeRunner.Editor;

/// A small FiveM resource the studio connects to the game through: it tells the
/// editor where the player is and how the camera is framed, and flies the player
/// where the editor asks. Nothing is patched in the other resources: this one is
/// a separate folder, written by the studio and removed on demand.
public static class GameLinkResource
{
    /// Name of the FiveM resource, and of its folder.
    public const string ResourceName = "noderunner-link";

    /// Folder marker accepted as the category of the resource.
    public const string CategoryFolder = "[noderunner]";

    /// Version of the generated files; the editor acts when the resource installed
    /// on the server is older.
    public const int Version = 4;

    /// Server configuration file.
    public const string ConfigFileName = "server.cfg";

    /// Resources folder of the server.
    public const string ResourcesFolderName = "resources";

    /// Suffix of the backup of the original configuration, kept the first time. The
    /// backup is never deleted.
    public const string ConfigBackupSuffix = ".noderunner-backup";

    /// <summary>
    /// Opening marker of the block in server.cfg. HasConfigBlock, ConfigMaps and RemoveFromConfig
    /// all find it by exact ordinal match, so changing this text would hide blocks already written
    /// on servers.
    /// </summary>
    private const string ConfigBegin = "# >>> noderunner-link (NodeRunner Studio)";

    /// <summary>
    /// Closing marker, searched only after the opening one. When it is missing, the block is taken
    /// to run to the end of the file.
    /// </summary>
    private const string ConfigEnd = "# <<< noderunner-link";

    /// Line the generated manifest always starts with; the version follows it.
    private const string ManifestMarker = "-- noderunner-link version ";

    /// <summary>
    /// Client script. Every 200 ms it reports the ped position, heading, camera position and
    /// rotation, and the last preview revision. A preview message is diffed by item key against
    /// what is shown: entries whose model or hide key changed are cleared, kept ones are moved, and
    /// new ones hide the game model at a point and spawn a frozen local object once the model
    /// loads, giving up after 5 s. Clearing happens on disconnect and on resource stop. Teleport
    /// freezes the ped or its vehicle and probes for ground up to 60 times, 50 ms apart.
    /// </summary>
    private const string Client = """
        -- NodeRunner Studio live link (client side): sends where the player and the camera are, runs the editor's commands.

        local function notify(text)
            BeginTextCommandThefeedPost('STRING')
            AddTextComponentSubstringPlayerName(text)
            EndTextCommandThefeedPostTicker(false, false)
        end

        -- Preview of the editor's changes: game objects hidden, local objects put in their place.
        local previewRev = 0
        local shown = {}

        local function hideKey(item)
            if not item.hm then
                return nil
            end
            return ('%s:%.3f:%.3f:%.3f'):format(tostring(item.hm), item.hx, item.hy, item.hz)
        end

        local function place(object, item)
            SetEntityCoordsNoOffset(object, item.x + 0.0, item.y + 0.0, item.z + 0.0, false, false, false)
            SetEntityQuaternion(object, item.qx + 0.0, item.qy + 0.0, item.qz + 0.0, item.qw + 0.0)
        end

        local function clear(entry)
            entry.cleared = true
            if entry.object and DoesEntityExist(entry.object) then
                DeleteObject(entry.object)
            end
            if entry.hide then
                RemoveModelHide(entry.hide.hx + 0.0, entry.hide.hy + 0.0, entry.hide.hz + 0.0, 0.1, entry.hide.hm, false)
            end
        end

        local function apply(item)
            local entry = { model = item.m, hideKey = hideKey(item), item = item }
            if item.hm then
                entry.hide = { hm = item.hm, hx = item.hx, hy = item.hy, hz = item.hz }
                CreateModelHide(item.hx + 0.0, item.hy + 0.0, item.hz + 0.0, 0.1, item.hm, true)
            end
            if item.m and IsModelInCdimage(item.m) then
                CreateThread(function()
                    RequestModel(item.m)
                    local waited = 0
                    while not HasModelLoaded(item.m) and waited < 5000 do
                        Wait(20)
                        waited = waited + 20
                    end
                    if entry.cleared or not HasModelLoaded(item.m) then
                        return
                    end
                    local latest = entry.item
                    local object = CreateObjectNoOffset(item.m, latest.x + 0.0, latest.y + 0.0, latest.z + 0.0, false, false, false)
                    FreezeEntityPosition(object, true)
                    place(object, latest)
                    SetModelAsNoLongerNeeded(item.m)
                    entry.object = object
                end)
            end
            return entry
        end

        local function clearAll()
            for key, entry in pairs(shown) do
                clear(entry)
                shown[key] = nil
            end
            previewRev = 0
        end

        RegisterNetEvent('noderunner-link:preview', function(c)
            if type(c) ~= 'table' or type(c.items) ~= 'table' then
                return
            end
            previewRev = tonumber(c.rev) or 0
            local wanted = {}
            for _, item in ipairs(c.items) do
                wanted[item.k] = item
            end
            for key, entry in pairs(shown) do
                local item = wanted[key]
                if not item or item.m ~= entry.model or hideKey(item) ~= entry.hideKey then
                    clear(entry)
                    shown[key] = nil
                else
                    entry.item = item
                    if entry.object and DoesEntityExist(entry.object) then
                        place(entry.object, item)
                    end
                end
            end
            for key, item in pairs(wanted) do
                if not shown[key] then
                    shown[key] = apply(item)
                end
            end
        end)

        AddEventHandler('onResourceStop', function(name)
            if name == GetCurrentResourceName() then
                clearAll()
            end
        end)

        CreateThread(function()
            while not NetworkIsPlayerActive(PlayerId()) do
                Wait(500)
            end
            Wait(2000)
            notify('~b~NodeRunner Studio~s~ : lien avec l\'éditeur prêt / editor link ready')
            while true do
                local ped = PlayerPedId()
                local pos = GetEntityCoords(ped)
                local cam = GetFinalRenderedCamCoord()
                local rot = GetFinalRenderedCamRot(2)
                TriggerServerEvent('noderunner-link:state', {
                    x = pos.x, y = pos.y, z = pos.z, h = GetEntityHeading(ped),
                    cx = cam.x, cy = cam.y, cz = cam.z, rx = rot.x, ry = rot.y, rz = rot.z, pr = previewRev,
                })
                Wait(200)
            end
        end)

        RegisterNetEvent('noderunner-link:status', function(connected)
            if connected then
                notify('~b~NodeRunner Studio~s~ : connecté / connected')
            else
                clearAll()
                notify('~b~NodeRunner Studio~s~ : déconnecté / disconnected')
            end
        end)

        RegisterNetEvent('noderunner-link:reloaded', function(resource)
            notify('~b~NodeRunner Studio~s~ : ' .. tostring(resource) .. ' rechargée / reloaded')
        end)

        RegisterNetEvent('noderunner-link:teleport', function(c)
            local ped = PlayerPedId()
            local target = ped
            if IsPedInAnyVehicle(ped, false) then
                target = GetVehiclePedIsIn(ped, false)
            end
            local x, y, z = c.x + 0.0, c.y + 0.0, c.z + 0.0
            FreezeEntityPosition(target, true)
            SetEntityCoordsNoOffset(target, x, y, z, false, false, false)
            local ground = z
            for _ = 1, 60 do
                RequestCollisionAtCoord(x, y, z)
                local found, groundZ = GetGroundZFor_3dCoord(x, y, z + 1.0, false)
                if found then
                    ground = groundZ
                    break
                end
                Wait(50)
            end
            SetEntityCoordsNoOffset(target, x, y, ground, false, false, false)
            SetEntityHeading(target, c.h + 0.0)
            FreezeEntityPosition(target, false)
            SetGameplayCamRelativeHeading(0.0)
        end)

        """;

    /// <summary>
    /// Server script. It keeps each player's latest state and POSTs all of them to the editor's
    /// link endpoint, waiting up to 3 s for the reply. It polls again after 100 ms while connected
    /// and after 2000 ms otherwise. Teleport and preview commands go to the given player, or to all
    /// players (-1). Restart runs refresh and ensure only for names made of letters, digits,
    /// underscores and hyphens, which the ace lines in the config block permit. {PORT} is filled in
    /// by Files(), and a convar can override it.
    /// </summary>
    private const string Server = """
        -- NodeRunner Studio live link (server side): polls the editor running on this PC.

        local url = ('http://127.0.0.1:%d/link'):format(GetConvarInt('noderunner_port', {PORT}))
        local states = {}
        local connected = false
        local allowed = { teleport = true, preview = true }

        RegisterNetEvent('noderunner-link:state', function(state)
            local source = source
            if type(state) ~= 'table' then
                return
            end
            state.id = source
            state.name = GetPlayerName(source)
            states[source] = state
        end)

        AddEventHandler('playerDropped', function()
            states[source] = nil
        end)

        CreateThread(function()
            while true do
                local players = {}
                for _, state in pairs(states) do
                    players[#players + 1] = state
                end
                local done = false
                PerformHttpRequest(url, function(status, body)
                    local ok = status == 200
                    if ok ~= connected then
                        connected = ok
                        TriggerClientEvent('noderunner-link:status', -1, ok)
                    end
                    if ok and body then
                        local reply = json.decode(body)
                        if type(reply) == 'table' and type(reply.commands) == 'table' then
                            for _, command in ipairs(reply.commands) do
                                if command.type == 'restart' and type(command.resource) == 'string'
                                    and command.resource:match('^[%w_%-]+$') then
                                    ExecuteCommand('refresh')
                                    ExecuteCommand('ensure ' .. command.resource)
                                    TriggerClientEvent('noderunner-link:reloaded', -1, command.resource)
                                end
                                if allowed[command.type] then
                                    TriggerClientEvent('noderunner-link:' .. command.type, tonumber(command.player) or -1, command)
                                end
                            end
                        end
                    end
                    done = true
                end, 'POST', json.encode({ v = 2, players = players }), { ['Content-Type'] = 'application/json' })
                local waited = 0
                while not done and waited < 3000 do
                    Wait(20)
                    waited = waited + 20
                end
                if connected then
                    Wait(100)
                else
                    Wait(2000)
                end
            end
        end)

        """;

    /// True when the given folder looks like a FiveM server root.
    public static bool IsServerFolder(string folder)
    {
        // Both the config file and the resources folder must exist; either one alone does not
        // count as a server.
        return File.Exists(Path.Combine(folder, ConfigFileName))
            && Directory.Exists(Path.Combine(folder, ResourcesFolderName));
    }

    /// Folder of the resource inside a server.
    public static string ResourceFolder(string server)
    {
        // The resource sits at server/resources/[noderunner]/noderunner-link. MapFolder also uses
        // this category folder as the default home for new map resources.
        return Path.Combine(server, ResourcesFolderName, CategoryFolder, ResourceName);
    }

    /// The server folder holding the given folder, or else one found up to two
    /// levels below it; null when there is none.
    public static string? FindServerFolder(string start)
    {
        // GetFullPath can reject malformed or unsupported paths, and disk access can fail; any of
        // these gives null rather than an exception.
        try
        {
            var client = new DirectoryInfo(Path.GetFullPath(start));
            // Checks the start folder itself first, then each parent up to the drive root.
            for (var folder = client; folder is not null; folder = folder.Parent)
            {
                if (IsServerFolder(folder.FullName))
                {
                    return folder.FullName;
                }
            }
            // Reached only when no ancestor is a server. It looks at children and grandchildren,
            // with at most 400 folders. Below is lazy, so FirstOrDefault stops walking at the
            // first hit.
            return Below(client.FullName, 2, new Budget(400)).FirstOrDefault();
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// Servers found under common locations, most recently used first. Every hit still
    /// has to be confirmed by the user: appearing under one of these folders does
    /// not make a folder a server.
    public static List<string> Search(IEnumerable<string> roots, int depth = 5, int maxFolders = 8000)
    {
        // One budget is shared by all roots, so maxFolders caps the whole search. An early root
        // can use it up and leave nothing for later roots.
        var budget = new Budget(maxFolders);
        var found = new List<string>();
        // Roots that don't exist are dropped, and repeated roots are removed case-insensitively.
        foreach (var root in roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (var server in Below(root, depth, budget))
            {
                // Roots can overlap, for example one inside another, so the same server may be
                // yielded twice. RedM servers are left out.
                if (!found.Contains(server, StringComparer.OrdinalIgnoreCase) && !IsRedM(server))
                {
                    found.Add(server);
                }
            }
        }
        // Newest server.cfg write time first; a server whose time can't be read gets MinValue and
        // sorts last.
        return found.OrderByDescending(LastUsed).ToList();
    }

    /// <summary>
    /// True when a config line, after optional leading spaces, sets gamename to rdr3 with "set" or
    /// "sets", in any case. A missing or unreadable config counts as not RedM.
    /// </summary>
    private static bool IsRedM(string server)
    {
        var config = SafeRead(Path.Combine(server, ConfigFileName)) ?? "";
        return Regex.IsMatch(config, @"^\s*sets?\s+gamename\s+rdr3",
            RegexOptions.Multiline | RegexOptions.IgnoreCase);
    }

    private static DateTime LastUsed(string server)
    {
        try
        {
            return File.GetLastWriteTimeUtc(Path.Combine(server, ConfigFileName));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Depth-limited recursive search that yields child folders that are servers; the folder passed
    /// in is never tested itself. Depth 1 looks only at direct children. A server's own subfolders
    /// are not searched further. Dot-folders and SkippedFolders are passed over without spending
    /// budget, and every other child costs one unit. Because the iterator is lazy, the budget is
    /// spent only as far as the caller enumerates.
    /// </summary>
    private static IEnumerable<string> Below(string folder, int depth, Budget budget)
    {
        if (depth <= 0)
        {
            yield break;
        }
        string[] children;
        try
        {
            // An unreadable folder yields nothing instead of ending the whole search.
            children = Directory.GetDirectories(folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            yield break;
        }
        foreach (var child in children)
        {
            var name = Path.GetFileName(child);
            // The order matters: Take runs only after the name checks pass, so skipped names cost
            // nothing. Once the budget is spent, every later child is skipped.
            if (name.StartsWith('.') || SkippedFolders.Contains(name, StringComparer.OrdinalIgnoreCase) || !budget.Take())
            {
                continue;
            }
            if (IsServerFolder(child))
            {
                yield return child;
            }
            else
            {
                // Searches one level less deep with the same budget object, so the cap holds
                // across the whole tree.
                foreach (var found in Below(child, depth - 1, budget))
                {
                    yield return found;
                }
            }
        }
    }

    /// State of the resource in a server.
    public static State StateOf(string server)
    {
        // NotInstalled when there is no readable version marker or no config block. Outdated when
        // the marker is below Version. Otherwise Installed, a newer marker included. For example,
        // marker 3 with the block gives Outdated, and marker 4 with the block removed by hand
        // gives NotInstalled.
        var installed = InstalledVersion(server);
        var hooked = File.Exists(Path.Combine(server, ConfigFileName))
            && HasConfigBlock(SafeRead(Path.Combine(server, ConfigFileName)) ?? "");
        return installed is null || !hooked ? State.NotInstalled
            : installed < Version ? State.Outdated
            : State.Installed;
    }

    /// Version written in the installed copy, null when there is no copy.
    /// Reads the marker rather than the folder, so even a file planted by hand
    /// counts as installed: the version used by the comparison must be the one
    /// of the files on disk, not of this application.
    public static int? InstalledVersion(string server)
    {
        // A missing or unreadable manifest means no copy is installed.
        var manifest = SafeRead(Path.Combine(ResourceFolder(server), "fxmanifest.lua"));
        if (manifest is null)
        {
            return null;
        }
        // Takes the first marker anywhere in the file followed by digits: "-- noderunner-link
        // version 4" gives 4. A manifest without the marker, or with digits too large for int,
        // gives null.
        var match = Regex.Match(manifest, Regex.Escape(ManifestMarker) + @"(\d+)");
        return match.Success && int.TryParse(match.Groups[1].Value, out var number) ? number : null;
    }

    /// True when the given config already carries the resource block.
    public static bool HasConfigBlock(string config)
    {
        // Only the opening marker is checked, so a block whose closing marker was deleted still
        // counts.
        return config.Contains(ConfigBegin, StringComparison.Ordinal);
    }

    /// <summary>
    /// Counter of folders a search may still visit. As a class it is shared by reference through
    /// the recursion.
    /// </summary>
    private sealed class Budget(int left)
    {
        public bool Take()
        {
            // True while units remain; the counter keeps falling past zero, so once false it stays
            // false. Starting at 2 gives true, true, false, false.
            return left-- > 0;
        }
    }

    /// Config with the resource block at its end, starting the given resources too.
    public static string AddToConfig(string config, IEnumerable<string>? maps = null)
    {
        // If the config uses CRLF anywhere, the new block uses CRLF too.
        var newline = config.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        // The ace lines let the link resource run refresh and ensure, which its server script
        // calls for restart commands.
        var block = new List<string>
        {
            ConfigBegin,
            "add_ace resource.noderunner-link command.refresh allow",
            "add_ace resource.noderunner-link command.ensure allow",
            "ensure noderunner-link",
        };
        // With no list given, the resources from the existing block are carried over, so
        // reinstalling keeps them. Duplicates are removed and the first order is kept.
        block.AddRange((maps ?? ConfigMaps(config)).Distinct(StringComparer.Ordinal).Select(map => "ensure " + map));
        block.Add(ConfigEnd);
        var section = string.Join(newline, block);
        // Any existing block is stripped first, so the block appears once and always at the end.
        var stripped = RemoveFromConfig(config);
        // Makes sure the remaining text ends with a line break before the block is added.
        if (stripped.Length > 0 && !stripped.EndsWith('\n'))
        {
            stripped += newline;
        }
        // Adds a blank line between the user's text and the block. "a\nb" becomes "a\nb\n\n"
        // followed by the block and a final newline, while an empty config becomes just the block
        // and a newline.
        if (stripped.Length > 0)
        {
            stripped += newline;
        }
        return stripped + section + newline;
    }

    /// Resources the resource block starts, besides the link resource itself.
    public static List<string> ConfigMaps(string config)
    {
        var maps = new List<string>();
        var begin = config.IndexOf(ConfigBegin, StringComparison.Ordinal);
        if (begin < 0)
        {
            return maps;
        }
        // The closing marker is searched only after the opening one; without it the scan runs to
        // the end of the file.
        var end = config.IndexOf(ConfigEnd, begin, StringComparison.Ordinal);
        // Splits on '\n' only; the Trim below removes any '\r' left from CRLF files.
        foreach (var line in config.Substring(begin, (end < 0 ? config.Length : end) - begin).Split('\n'))
        {
            var trimmed = line.Trim();
            // Only ensure lines are read, so the add_ace lines in the block are ignored.
            if (trimmed.StartsWith("ensure ", StringComparison.Ordinal))
            {
                // 7 is the length of "ensure ", so "ensure my_map" gives "my_map".
                var name = trimmed.Substring(7).Trim();
                // The link resource itself and names that fail FiveMResource.IsValidName are not
                // listed.
                if (name != ResourceName && FiveMResource.IsValidName(name))
                {
                    maps.Add(name);
                }
            }
        }
        return maps;
    }

    /// Folder of a resource found anywhere under the server resources, null when
    /// there is none.
    public static string? FindResource(string server, string name)
    {
        // Searches at most 4000 folders, up to 5 levels under the resources folder.
        var budget = new Budget(4000);
        return FindResourceFolder(Path.Combine(server, ResourcesFolderName), 5, name, budget);
    }

    /// Folder of a map resource; when there is none yet, the folder next to the
    /// link resource.
    public static string MapFolder(string server, string name)
    {
        // The fallback folder may not exist yet; it sits beside the link resource in the same
        // category folder.
        return FindResource(server, name)
            ?? Path.Combine(server, ResourcesFolderName, CategoryFolder, name);
    }

    /// Adds a resource to the resource block so the server starts it; only for
    /// folders inside the link category.
    public static void StartWithServer(string server, string folder, string name)
    {
        // Invalid names are ignored without a write.
        if (!FiveMResource.IsValidName(name))
        {
            return;
        }
        // The trailing separator keeps a sibling such as "[noderunner]x" from passing the prefix
        // test. The comparison ignores case.
        var root = Path.GetFullPath(Path.Combine(server, ResourcesFolderName, CategoryFolder)) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(folder).StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var path = Path.Combine(server, ConfigFileName);
        // Reads the config without a guard, so a missing or unreadable server.cfg throws to the
        // caller.
        var config = File.ReadAllText(path);
        var maps = ConfigMaps(config);
        // A resource already listed leaves the file untouched.
        if (maps.Contains(name, StringComparer.Ordinal))
        {
            return;
        }
        maps.Add(name);
        // The block is rebuilt with the old list plus the new name, and every other line of the
        // config is kept.
        NodeRunner.Data.FileSystem.SafeFile.WriteAllText(path, AddToConfig(config, maps));
    }

    /// <summary>
    /// Depth-first search for a resource folder with the given name, matched without regard to
    /// case. A folder with fxmanifest.lua or __resource.lua counts as a resource and is never
    /// searched inside. Other folders are searched while depth is above 1, except dot-folders. The
    /// first match in directory order wins.
    /// </summary>
    private static string? FindResourceFolder(string folder, int depth, string name, Budget budget)
    {
        string[] children;
        try
        {
            children = Directory.GetDirectories(folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        foreach (var child in children)
        {
            // Once the budget is spent, this level gives up. Each caller's next Take also fails,
            // so the whole search ends with null.
            if (!budget.Take())
            {
                return null;
            }
            var childName = Path.GetFileName(child);
            if (File.Exists(Path.Combine(child, "fxmanifest.lua"))
                || File.Exists(Path.Combine(child, "__resource.lua")))
            {
                if (string.Equals(childName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }
            }
            else if (depth > 1 && !childName.StartsWith('.'))
            {
                var found = FindResourceFolder(child, depth - 1, name, budget);
                if (found is not null)
                {
                    return found;
                }
            }
        }
        return null;
    }

    /// Config without the resource block ; everything else is left alone.
    public static string RemoveFromConfig(string config)
    {
        // Without an opening marker the config is returned unchanged.
        var begin = config.IndexOf(ConfigBegin, StringComparison.Ordinal);
        if (begin < 0)
        {
            return config;
        }
        var end = config.IndexOf(ConfigEnd, begin, StringComparison.Ordinal);
        // Moves past the closing marker, or to the end of the file when there is none.
        end = end < 0 ? config.Length : end + ConfigEnd.Length;
        // Also removes the line breaks after the block, so no blank line is left where it stood.
        while (end < config.Length && (config[end] == '\n' || config[end] == '\r'))
        {
            end++;
        }
        var before = config[..begin];
        var after = config[end..];
        if (after.Length > 0)
        {
            // Text after the block is joined straight onto the text before it. "a\n<block>\nb\n"
            // becomes "a\nb\n".
            return before + after;
        }
        // nothing was after the block: drop the blank lines its removal leaves behind.
        var trimmed = before.TrimEnd('\r', '\n');
        // The block was last: trailing breaks are trimmed and one newline is put back. Removing a
        // block added to "a\n", which gives "a\n\n<block>\n", returns "a\n", so add and remove
        // round-trip.
        var newline = config.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        return trimmed.Length == 0 ? "" : trimmed + newline;
    }

    /// <summary>
    /// Folder names Below never enters, compared without regard to case; FindResourceFolder does
    /// not use this list. Skipping "resources" keeps the server search out of resource trees.
    /// </summary>
    private static readonly string[] SkippedFolders =
    [
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "AppData",
        "$Recycle.Bin", "System Volume Information", "node_modules", ".git", "stream", "cache",
        "Steam", "SteamLibrary", "Epic Games", "artifacts", "citizen", "resources",
    ];

    /// Installs (or updates) the resource into a server and declares it in its
    /// configuration; everything else in the configuration is left alone. The
    /// configuration is backed up the first time, and the backup is never deleted.
    public static void Install(string server)
    {
        var folder = ResourceFolder(server);
        // Creates the category folder and the resource folder if they are missing.
        Directory.CreateDirectory(folder);
        foreach (var (name, content) in Files())
        {
            // Rewrites all the generated files on every call, which is how an older copy is
            // brought up to Version.
            NodeRunner.Data.FileSystem.SafeFile.WriteAllText(Path.Combine(folder, name), content);
        }
        var path = Path.Combine(server, ConfigFileName);
        // Throws if the server has no readable server.cfg. By then the resource files are already
        // written.
        var config = File.ReadAllText(path);
        var backup = path + ConfigBackupSuffix;
        // The backup is taken only before the block is first added and only if none exists, so it
        // keeps the config as it was before any install.
        if (!HasConfigBlock(config) && !File.Exists(backup))
        {
            File.Copy(path, backup);
        }
        // Keeps the resources from the existing block, and writes only if the text actually
        // changes.
        var fixedConfig = AddToConfig(config);
        if (fixedConfig != config)
        {
            NodeRunner.Data.FileSystem.SafeFile.WriteAllText(path, fixedConfig);
        }
    }

    /// Removes the resource and its block from the server configuration.
    public static void Uninstall(string server)
    {
        var folder = ResourceFolder(server);
        // Files are deleted only when a version marker is readable. The config block is removed
        // either way.
        if (InstalledVersion(server) is not null)
        {
            foreach (var (name, _) in Files())
            {
                // Only the generated file names are deleted; any other file stays, and the folder
                // with it.
                File.Delete(Path.Combine(folder, name));
            }
            // Removes the resource folder, then the category folder, only if they are empty, so
            // map resources in the category keep it in place.
            DeleteIfEmpty(folder);
            DeleteIfEmpty(Path.GetDirectoryName(folder)!);
        }
        var path = Path.Combine(server, ConfigFileName);
        if (File.Exists(path))
        {
            var config = File.ReadAllText(path);
            var stripped = RemoveFromConfig(config);
            // Writes only when a block was actually removed.
            if (stripped != config)
            {
                NodeRunner.Data.FileSystem.SafeFile.WriteAllText(path, stripped);
            }
        }
    }

    /// <summary>
    /// Deletes only an empty folder and never deletes recursively.
    /// </summary>
    private static void DeleteIfEmpty(string folder)
    {
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
        {
            Directory.Delete(folder);
        }
    }

    /// <summary>
    /// Null for a file that is missing or can't be read, so callers treat both the same.
    /// </summary>
    private static string? SafeRead(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// Generated files, by name. No binary anywhere: the resource is plain Lua.
    public static IReadOnlyList<(string Name, string Content)> Files() =>
    [
        ("fxmanifest.lua", Manifest()),
        ("client.lua", Client),
        ("server.lua", Server.Replace("{PORT}", 47160.ToString(System.Globalization.CultureInfo.InvariantCulture))),
    ];

    /// <summary>
    /// The marker line with Version comes first, which is what InstalledVersion reads back. Lines
    /// end with '\n' whatever the platform.
    /// </summary>
    private static string Manifest()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(ManifestMarker).Append(Version).Append('\n');
        builder.Append("-- Generated by NodeRunner").Append(" Studio: live link with the editor, safe to delete.\n");
        builder.Append("fx_version 'cerulean'\n");
        builder.Append("game 'gta5'\n");
        builder.Append("author 'Example Author'\n");
        builder.Append("description 'NodeRunner Studio live link'\n");
        builder.Append("version '").Append(Version).Append("'\n\n");
        builder.Append("client_script 'client.lua'\n");
        builder.Append("server_script 'server.lua'\n");
        return builder.ToString();
    }

    /// State of the resource on a server, as the editor sees it.
    public enum State
    {
        /// Not installed at all.
        NotInstalled,

        /// Installed and as recent as this application.
        Installed,

        /// Installed, but an older version than this application.
        Outdated,
    }
}
