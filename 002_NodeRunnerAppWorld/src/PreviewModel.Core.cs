using System.Numerics;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Models;
using NodeRunner.Data.Textures;
using NodeRunner.Editor;
using NodeRunner.Editor.Localization;
using NodeRunner.Render;

namespace NodeRunner.App.World;

/// <summary>Le modèle prévisualisé, lu en arrière-plan</summary>
internal sealed class PreviewModel : IDisposable
{
    public ViewerItem? Item {get;private set;}

    /// <summary>La lecture du fichier n'est pas finie</summary>
    public bool IsLoading=>_loading is not null;

    /// <summary>Message d'erreur s'il n'y a pas de modèle</summary>
    public string? Error {get;private set;}
    public GpuModel?Model {get;private set;}

    /// <summary>Les données du modèle affiché.</summary>
    public ModelData? Data {get;private set;}

    /// <summary>
    /// Une version simplifiée du modèle — <c>null</c> tant qu'on ne la demande pas, parce qu'on
    /// ne simplifie qu'un model affiché. <b>4.1.5</b>
    /// </summary>
    public GpuModel? Lod {get;private set;}

    /// <summary>Les triangles de <see cref="Lod"/> (0 sans simplification)</summary>
    public int LodTriangleCount=>Lod?.TriangleCount??0;

    /// <summary>
    /// Lance la simplification du modèle affiché, en arrière-plan. <b>4.1.5</b>
    /// </summary>
    public void RequestLod()
    {
        // Only a displayed model is simplified, and at most one simplification runs or is kept at
        // a time; a new one waits until Release clears Lod.
        if(Data is not {} data||Lod is not null||_lodWork is not null)return;

        _lodWork=Task.Run(()=>
        {
            (ModelData Kept,int[] Sources)=ModelSimplifier.SimplifyWithSources(data,LodRatio,0.02f,0.03f);
            // The source data travels with the result so TakeLod can tell whether the model was
            // replaced while this ran.
            return(data,Kept,Sources);
        });
    }

    private void TakeLod(ModelRenderer renderer)
    {
        // Called every tick; a pending or absent job leaves everything as it is.
        if(_lodWork is not {IsCompleted:true} work)return;

        _lodWork=null;
        // Clearing _lodWork first means a failed or stale job is dropped, never retried; a stale
        // result is one whose source is no longer Data.
        if(!work.IsCompletedSuccessfully||work.Result.Source!=Data)return; // l'ancien model, déjà jeté

        (_,ModelData kept,int[] sources)=work.Result;
        // Each kept mesh reuses the textures of the mesh it came from; an index past the known
        // meshes gets no textures rather than throwing.
        GpuTexture?[][] layered=[..sources.Select(i=>i<_meshTextures.Length?_meshTextures[i]:Array.Empty<GpuTexture>())];
        Lod=renderer.Upload(kept,layered);
    }

    /// <summary>Incrémenté à chaque chargement et à chaque libération du modèle</summary>
    public int Version {get;private set;}

    public int TriangleCount=>Model?.TriangleCount??0;
    public int MeshCount {get;private set;}
    public int TextureCount {get;private set;}
    public IReadOnlyList<PreviewTexture> Textures {get;private set;}=[];
    public IReadOnlyList<PreviewTexture> MeshTextures {get;private set;}=[];

    private readonly List<GpuTexture> _textures=[];

    private GpuTexture?[][] _meshTextures=[];

    // Les textures des véhicules sont hébergées à part.
    //
    // GTA V charge deux textures de plus pour les véhicules : `vehshare` et `vehshare_truck`.
    private static readonly string[] SharedVehicleTextures=["vehshare","vehshare_truck"];
    public IReadOnlyList<string> MissingTextures {get;private set;}=[];
    public Vector3 BoundsMin {get;private set;}
    public Vector3 BoundsMax {get;private set;}

    private Task<Loaded>? _loading;
    private IModelReader? _reader;

    // La simplification, lancée sur un model affiché (`RequestLod`), rendue au premier passage
    // du tick d'après. Elle <b>garde leurs textures</b> — chaque maillage gardé reprend celles
    // du maillage dont il vient. <b>4.1.5</b>
    public const float LodRatio=0.25f;
    private Task<(ModelData Source,ModelData Kept,int[] Sources)>? _lodWork;

    /// <summary>
    /// Ouvre le model de l'article — lit son fichier en arrière-plan, il rendra ses pièces
    /// quand la lecture sera finie. Rouvrir le même article ne relit rien s'il a pu être décodé.
    /// </summary>
    public void Open(ViewerItem item,WorldLoader world)=>Open(item,world.ModelReader,world.Textures,world.TextureReader);

    /// <summary>
    /// Ouvre le model de l'article, en l'occurrence le <i>lecteur</i> dont il vient — un
    /// <see cref="IModelReader"/> sous la main suffit, le chargé du monde n'y est pas
    /// requis. Rouvrir le même article ne relit rien s'il a pu être décodé.
    /// </summary>
    public void Open(ViewerItem item,IModelReader reader,TextureCatalog textures,ITextureReader textureReader)
    {
        // Reopening the same item is skipped when it decoded, or when it failed but with the same
        // reader; a failure with another reader reads again.
        if(item==Item&&(Error is null||reader==_reader))return;

        Reload(item,reader,textures,textureReader);
    }

    /// <summary>
    /// Relit le model depuis son fichier.
    /// </summary>
    public void Reload(ViewerItem item,IModelReader reader,TextureCatalog textures,ITextureReader textureReader)
    {
        Item=item;
        Error=null;
        _reader=reader;
        // Any earlier read is not cancelled; Update drops its result because its item no longer
        // matches Item.
        _loading=Task.Run(()=>Read(item,reader,textures,textureReader));
    }

    /// <summary>Le model n'est plus visualisé — on jette tout.</summary>
    public void Close()
    {
        Item=null;
        Error=null;
        Release();
    }

    // Lire le modèle est coûteux — on le fait hors du fil de dessin.
    //
    // On n'<b>upload pas</b> de textures ici, on les décode : le fil de dessin upload (`Update`).
    private static Loaded Read(ViewerItem item,IModelReader? reader,TextureCatalog? catalog,ITextureReader? textureReader)
    {
        List<string> errors=[];
        if(reader is null)return new(item,null,[],[Loc.L("aucune carte chargée")]);

        try
        {
            ModelData? model;

            if(item.Ped is {} ped)
            {
                model=ReadPed(reader,ped,item.Location.ModelHash);
            }
            else
            {
                // With OwnBones the file is also passed as its own skeleton source.
                model=reader.ReadModels(item.Location.Path,item.OwnBones?item.Location.Path:null)
                    .GetValueOrDefault(item.Location.ModelHash);
            }

            if(model is null)return new(item,null,[],[Loc.L("modèle introuvable dans le fichier")]);

            ResolvedTexture?[][] textures=[];

            if(catalog is not null&&textureReader is not null)
            {
                IReadOnlyList<string> shared=item.Kind is ViewerKind.Vehicle
                    ? SharedVehicleTextures.Select(n=>catalog.Locate(Joaat.Hash(n))).OfType<string>().ToArray()
                    : [];

                // Failures to resolve a texture go into errors and do not stop the read; only the
                // model being absent does.
                textures=new TextureResolver(catalog,textureReader).Resolve(item.Location,model,errors,shared,null,item.Ped?.Textures,false);
            }

            return new(item,model,textures,errors);
        }
        catch(Exception ex) when(ex is InvalidDataException or IOException)
        {
            return new(item,null,[],[ex.Message]);
        }
    }

    private static ModelData? ReadPed(IModelReader reader,PedFiles ped,uint pedHash)
    {
        IReadOnlyDictionary<uint,ModelData> parts=ped.Dictionary is null
            ?new Dictionary<uint,ModelData>()
            :reader.ReadModels(ped.Dictionary,ped.Skeleton);

        // Part files are keyed by the hash of their name without extension, the same hash the
        // dictionary uses; two files with the same name make ToDictionary throw.
        Dictionary<uint,string> files=ped.Parts.ToDictionary(p=>Joaat.Hash(Path.GetFileNameWithoutExtension(p.Replace('\\','/'))));
        Dictionary<uint,ModelData?> read=[];

        // La selection des textures d'un model se fait par leur nom, sans tenir compte de la casse.
        HashSet<string>? textures=ped.Textures.Count==0
            ? null
            :ped.Textures.Select(t=>Path.GetFileNameWithoutExtension(t.Replace('\\','/'))).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The loader checks the shared dictionary first, then a per-call memo, and reads a part
        // file at most once even when it lacks the part, since null is memoised too.
        return PedModels.Compose(
            h=>parts.ContainsKey(h)||files.ContainsKey(h),
            hash=>parts.TryGetValue(hash,out ModelData? found)
                ?found
                :read.TryGetValue(hash,out found)
                    ?found
                    :read[hash]=files.TryGetValue(hash,out string? file)
                        ?reader.ReadModels(file,ped.Skeleton).GetValueOrDefault(hash)
                        :null,
            pedHash,
            ped.Variant,
            ped.Outfit,
            textures is null?null:textures.Contains);
    }

    /// <summary>
    /// Upload ce que la lecture a décodé — à appeler chaque tick (no-op s'il n'y a pas de lecture finie).
    /// </summary>
    public bool Update(ModelRenderer renderer)
    {
        TakeLod(renderer);
        // The LOD is taken before the load check, so it is picked up even on ticks with no
        // finished read.
        if(_loading is not {IsCompleted:true} loading)return false;

        _loading=null;
        if(!loading.IsCompletedSuccessfully){Release();Error=loading.Exception?.GetBaseException().Message??Loc.L("Lecture impossible.");return false;}

        Loaded loaded=loading.Result;
        // A result for an older item is dropped without touching the model being shown.
        if(loaded.Item!=Item)return false; // une autre lecture a été lancée entre-temps

        // Released before checking the result, so a failed read leaves no stale model on screen.
        Release();
        if(loaded.Model is not {} model){Error=string.Join(" ; ",loaded.Errors);return false;}

        // Une texture partagée entre maillages n'est montée qu'une fois.
        Dictionary<TextureKey,GpuTexture> uploaded=[];
        Dictionary<GpuTexture,PreviewTexture> byTexture=[];

        PreviewTexture?[] preview=new PreviewTexture?[model.Meshes.Count];
        GpuTexture?[][] layered=new GpuTexture?[loaded.Textures.Length][];

        for(int mesh=0;mesh<layered.Length;mesh++)
        {
            layered[mesh]=new GpuTexture?[loaded.Textures[mesh].Length];

            for(int layer=0;layer<layered[mesh].Length;layer++)
            {
                ResolvedTexture? resolved=loaded.Textures[mesh][layer];
                if(resolved is null)continue;

                // A null upload is cached too, so a texture that fails to upload is not retried
                // for other meshes.
                if(!uploaded.TryGetValue(resolved.Key,out GpuTexture? gpu))
                {
                    uploaded[resolved.Key]=gpu=renderer.UploadTexture(resolved.Data);
                    if(gpu is not null)
                    {
                        _textures.Add(gpu);
                        TextureData data=resolved.Data;

                        byTexture[gpu]=new(data.Name,resolved.Key.Source,data.Width,data.Height,data.Format,data.MipLevels,gpu);
                    }
                }

                layered[mesh][layer]=gpu;
                // The preview for a mesh is its first layer; guarded because the texture array can
                // have more entries than the model has meshes.
                if(layer==0&&gpu is not null&&mesh<preview.Length)preview[mesh]=byTexture[gpu];
            }
        }

        Model=renderer.Upload(model,layered);
        // Kept even when Upload returns null, so textures stay owned by _textures and are freed by
        // the next Release.
        _meshTextures=layered;
        if(Model is null){Error=Loc.L("modèle vide");return false;}

        Data=model;
        Textures=[..byTexture.Values.OrderBy(t=>t.Name,StringComparer.Ordinal)];
        MeshTextures=preview;
        Version++;
        MeshCount=model.Meshes.Count;
        TextureCount=_textures.Count;

        // A mesh counts as missing only when it names a diffuse texture and its first layer did
        // not resolve, including meshes beyond the texture array.
        MissingTextures=[..model.Meshes
            .Where((m,i)=>m.DiffuseTextureName is not null&&(i>=loaded.Textures.Length||loaded.Textures[i][0] is null))
            .Select(m=>m.DiffuseTextureName!)
            .Distinct()];

        BoundsMin=model.BoundsMin;BoundsMax=model.BoundsMax;

        return true;
    }

    /// <summary>
    /// Also drops any running LOD job, so its result can no longer be attached to a new model.
    /// </summary>
    private void Release()
    {
        Model?.Dispose();Model=null;
        Lod?.Dispose();Lod=null;_lodWork=null;
        _meshTextures=[];
        Data=null;
        Textures=[];
        MeshTextures=[];
        // Bumped here and on each load, so for example a load after a close raises Version by two.
        Version++;

        foreach(GpuTexture t in _textures)t.Dispose();
        _textures.Clear();

        TextureCount=MeshCount=0;
        MissingTextures=[];
        BoundsMin=BoundsMax=Vector3.Zero;
    }

    public void Dispose()=>Release();

    // Le résultat d'une lecture — `Update` l'ignore si un autre article a été ouvert entre-temps.
    private sealed record Loaded(ViewerItem? Item,ModelData? Model,ResolvedTexture?[][] Textures,List<string> Errors);
}

// Une texture résolue, avec la clé qui l'identifie.
internal sealed record ResolvedTexture(TextureKey Key,TextureData? Data);
