using NodeRunner.App.Diagnostics;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Models;
using NodeRunner.Data.Textures;
using NodeRunner.Editor.Localization;

namespace NodeRunner.App.World;

/// <summary>
/// Résout les noms de textures d'un <see cref="ModelData"/> en pixels : textures embarquées d'abord,
/// puis la chaîne de dictionnaires de <see cref="TextureCatalog"/>. Les dictionnaires lus récemment
/// restent en cache ; les textures déjà sur le GPU ne sont pas relues.
/// </summary>
internal sealed class TextureResolver
{
    private readonly TextureCatalog _catalog;
    private readonly ITextureReader _reader;
    private readonly RecentFileCache<IReadOnlyDictionary<uint, TextureData>> _recentFiles;

    public TextureResolver(TextureCatalog catalog, ITextureReader reader)
    {
        _catalog = catalog;
        _reader = reader;
        // Holds at most 32 recently read dictionaries, so a dictionary shared by several meshes or
        // models is read once while it stays cached.
        _recentFiles = new(capacity: 32);
    }

    /// <summary>
    /// Pour chaque mesh, un <see cref="ResolvedTexture"/> par nom de texture. Un dictionnaire illisible
    /// est signalé dans <paramref name="errors"/> lors de sa lecture et n'interrompt rien.
    /// </summary>
    /// <param name="namedDictionaries">Dictionnaires désignés explicitement, essayés en premier.</param>
    /// <param name="surfaces"><see langword="true"/> pour résoudre les noms de surface plutôt que les noms de texture.</param>
    /// <returns>Par mesh, la texture résolue de chaque nom, ou <see langword="null"/> si elle est introuvable.</returns>
    public ResolvedTexture?[][] Resolve(
        ModelLocation location,
        ModelData model,
        List<string> errors,
        IReadOnlyList<string>? fallbackDictionaries = null,
        Func<TextureKey, bool>? isOnGpu = null,
        IReadOnlyList<string>? namedDictionaries = null,
        bool surfaces = false)
    {
        ResolvedTexture?[][] resolved = new ResolvedTexture?[model.Meshes.Count][];
        List<string>? chain = null;
        var namedForMesh = namedDictionaries is null
            ? null
            // Nom de fichier mis en minuscules avant le hash.
            : namedDictionaries.GroupBy(p => Joaat.Hash(Path.GetFileNameWithoutExtension(p.Replace('\\', '/')).ToLowerInvariant()))
                                .ToDictionary(g => g.Key, g => g.First());

        // Hashes déjà cherchés sans succès dans ce modèle : les meshes suivants ne les recherchent pas.
        var unresolved = new HashSet<uint>();

        for (int m = 0; m < resolved.Length; m++)
        {
            // Noms de surface (bake de collision) ou noms de texture (mesh graphique), même forme.
            var names = surfaces ? model.Meshes[m].TextureNamesWithSurface : model.Meshes[m].TextureNames;
            resolved[m] = new ResolvedTexture?[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                string? name = names[i];
                if (name is null)
                {
                    continue;
                }

                uint hash = Joaat.Hash(name);
                if (model.EmbeddedTextures.TryGetValue(hash, out var embedded))
                {
                    resolved[m][i] = new ResolvedTexture(new TextureKey(location.Path, hash), embedded);
                    continue;
                }

                if (unresolved.Contains(hash))
                {
                    continue;
                }

                // Built lazily on the first name that is neither embedded nor known missing, so a
                // model with only embedded textures never queries the catalog.
                chain ??= [.. _catalog.GetSearchChain(location.TextureDictionaryHash), .. fallbackDictionaries ?? []];
                string? named = namedForMesh?.GetValueOrDefault(hash);
                // A dictionary named explicitly for this texture hash goes before the catalog
                // chain and the fallbacks, which stay in their given order.
                var order = named is null ? chain : [named, .. chain];
                // Premier dictionnaire de l'ordre qui a la texture : déjà sur le GPU, ou lisible.
                foreach (string dictionaryPath in order)
                {
                    var key = new TextureKey(dictionaryPath, hash);
                    // Checked before reading, so a texture already on the GPU never costs a
                    // dictionary read, even when that dictionary is not cached yet.
                    if (isOnGpu?.Invoke(key) == true)
                    {
                        // Déjà sur le GPU : rien à relire (pixels = null).
                        resolved[m][i] = new ResolvedTexture(key, Data: null);
                        break;
                    }
                    // A dictionary that fails to read yields an empty map, so the search moves on
                    // to the next dictionary instead of stopping.
                    if (Read(dictionaryPath, errors).TryGetValue(hash, out var pixels))
                    {
                        resolved[m][i] = new ResolvedTexture(key, pixels);
                        break;
                    }
                }

                // Introuvable partout : retenu pour ne pas refaire la recherche.
                if (resolved[m][i] is null)
                {
                    unresolved.Add(hash);
                }
            }
        }

        return resolved;
    }

    private IReadOnlyDictionary<uint, TextureData> Read(string path, List<string> errors) =>
        _recentFiles.Get(path, p =>
        {
            try
            {
                return _reader.ReadTextures(p);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Un dictionnaire illisible est mis en cache vide.
                string message = $"{Path.GetFileName(p)} : {error.Message}";
                errors.Add(message);

                // Format/contenu invalide : la ligne d'Avertissements suffit, pas un appel au plantage.
                if (error is not (InvalidDataException or IOException))
                {
                    ErrorLog.Add(Loc.L($"Textures {Path.GetFileName(p)}"), error);
                }

                // Caching the empty result means a broken dictionary is reported once rather than
                // on every texture that looks in it.
                return new Dictionary<uint, TextureData>();
            }
        });
}
