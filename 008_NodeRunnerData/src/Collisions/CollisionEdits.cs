using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NodeRunner.Data.Collisions
{
    /// <summary>
    /// Edits portables appliqués par-dessus les fichiers ycd charges au test.
    /// </summary>
    public sealed class CollisionEdits
    {
        public const string FileName = "collisions.json";

        /// <summary>
        /// Keys compare case-insensitively, so two spellings of one file path share a single edit
        /// entry.
        /// </summary>
        private readonly Dictionary<string, CollisionFileEdit> _files =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Monte a chaque changement : le lecteur s'en sert pour savoir
        /// quand redessiner sans comparer des collections entieres.
        /// </summary>
        public int Revision { get; private set; }

        public IReadOnlyDictionary<string, CollisionFileEdit> Files => _files;

        /// <summary>
        /// Returns null both for unknown paths and for entries that exist but hold no change, so
        /// callers never see an empty edit.
        /// </summary>
        public CollisionFileEdit? For(string path) =>
            _files.TryGetValue(path, out var edit) && !edit.IsEmpty ? edit : null;

        /// <summary>
        /// Retourne le mesh tel que le jeu le verrait avec les modifications
        /// du fichier (<paramref name="path"/>), ou le mesh tel quel si le
        /// fichier n'a pas de modification.
        /// </summary>
        public CollisionMesh? Apply(string path, CollisionMesh? mesh)
        {
            var edit = For(path);
            // With no edit for the path, or when the edit's Apply yields null, the mesh is
            // returned unchanged.
            return edit?.Apply(mesh, true) ?? mesh;
        }

        /// <summary>
        /// Adding an already removed polygon or restoring one that was never removed is a no-op;
        /// the revision still increases.
        /// </summary>
        public void SetRemoved(string path, IEnumerable<int> polygons, bool removed)
        {
            var edit = Get(path);
            foreach (var polygon in polygons)
            {
                if (removed) edit.Removed.Add(polygon);
                else edit.Removed.Remove(polygon);
            }

            Changed(path);
        }

        public void SetMaterial(string path, int polygon, byte? material)
        {
            var edit = Get(path);
            // A null material clears the override instead of storing a value.
            if (material is { } value) edit.Materials[polygon] = value;
            else edit.Materials.Remove(polygon);
            Changed(path);
        }

        public void SetFlags(string path, int polygon, ushort? flags)
        {
            var edit = Get(path);
            // A null flags value clears the override, so the triangle falls back to its original
            // flags.
            if (flags is { } value) edit.Flags[polygon] = value;
            else edit.Flags.Remove(polygon);
            Changed(path);
        }

        public void AddTriangles(string path, IEnumerable<CollisionTriangle> triangles)
        {
            Get(path).Added.AddRange(triangles);
            Changed(path);
        }

        /// <summary>
        /// Retire les derniers triangles ajoutes (pile d'annulation de
        /// l'outil par rectangle) — plus simple et plus sur que des indices.
        /// </summary>
        public void RemoveLastTriangles(string path, int count)
        {
            // The range is clamped to the list: asking for 5 with 3 added removes all 3, from
            // index 0; a count of 0 removes nothing. A negative count is not guarded and fails in
            // RemoveRange.
            if (_files.TryGetValue(path, out var edit))
                edit.Added.RemoveRange(Math.Max(0, edit.Added.Count - count), Math.Min(count, edit.Added.Count));
            // Called even for an unknown path, so the revision still increases.
            Changed(path);
        }

        /// <summary>Combien de triangles l'utilisateur a ajoute a ce fichier.</summary>
        public int AddedCount(string path) =>
            _files.TryGetValue(path, out var edit) ? edit.Added.Count : 0;

        /// <summary>Drapeaux forces pour un triangle du mesh d'origine.</summary>
        public ushort? FlagsOf(string path, int polygon) =>
            _files.TryGetValue(path, out var edit) && edit.Flags.TryGetValue(polygon, out var flags)
                ? flags : null;

        public void AddMove(string path, CollisionMove move)
        {
            Get(path).Moves.Add(move);
            Changed(path);
        }

        public void RemoveMove(string path, CollisionMove move)
        {
            if (_files.TryGetValue(path, out var edit))
            {
                // The last equal entry is removed, so undoing the newest of two identical moves
                // leaves the older one in place.
                var i = edit.Moves.LastIndexOf(move);
                if (i >= 0) edit.Moves.RemoveAt(i);
            }

            Changed(path);
        }

        public void AddOpening(string path, CollisionOpening opening)
        {
            Get(path).Openings.Add(opening);
            Changed(path);
        }

        public void RemoveOpening(string path, CollisionOpening opening)
        {
            if (_files.TryGetValue(path, out var edit))
            {
                // Matched by reference, not by value: only the exact instance that was added can
                // be removed, the most recent one first.
                var i = edit.Openings.FindLastIndex(o => ReferenceEquals(o, opening));
                if (i >= 0) edit.Openings.RemoveAt(i);
            }

            Changed(path);
        }

        /// <summary>Materiau force pour un triangle du mesh d'origine.</summary>
        public byte? MaterialOf(string path, int polygon) =>
            _files.TryGetValue(path, out var edit) && edit.Materials.TryGetValue(polygon, out var material)
                ? material : null;

        public bool IsRemoved(string path, int polygon) =>
            _files.TryGetValue(path, out var edit) && edit.Removed.Contains(polygon);

        public void Clear()
        {
            _files.Clear();
            Revision++;
        }

        private CollisionFileEdit Get(string path)
        {
            // Creates the entry on first write; Changed drops it again if the operation left it
            // empty.
            if (!_files.TryGetValue(path, out var edit)) _files[path] = edit = new CollisionFileEdit();
            return edit;
        }

        private void Changed(string path)
        {
            // Every mutation goes through here so empty entries never linger, and Revision always
            // increases, even when nothing changed.
            if (_files.TryGetValue(path, out var edit) && edit.IsEmpty)
                _files.Remove(path);
            Revision++;
        }

        /// <summary>
        /// Document portable collisions.json : un objet par fichier ycd,
        /// cle = chemin; seuls les fichiers modifies sont stockes.
        /// </summary>
        public string ToJson()
        {
            // Format is written as 1; FromJson reads it but does not check it.
            var saved = new SavedEdits(1, _files
                .Where(f => !f.Value.IsEmpty)
                .ToDictionary(f => f.Key, f => f.Value));
            return JsonSerializer.Serialize(saved, JsonOptions);
        }

        public static CollisionEdits FromJson(string json)
        {
            // A JSON "null" document deserializes to null and is reported as an empty file;
            // malformed JSON throws a JsonException from the serializer.
            var saved = JsonSerializer.Deserialize<SavedEdits>(json)
                ?? throw new System.IO.InvalidDataException("collisions.json vide.");
            var edits = new CollisionEdits();
            // A missing "Files" property gives an empty set, and empty entries are dropped on
            // load, so the same rule holds as after editing.
            foreach (var (path, edit) in saved.Files ?? new())
                if (!edit.IsEmpty) edits._files[path] = edit;
            return edits;
        }

        /// <summary>
        /// The default naming policy keeps property names as they are in C#, so the keys in
        /// collisions.json are "Format" and "Files".
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        private sealed record SavedEdits(int Format, Dictionary<string, CollisionFileEdit> Files);
    }
}
