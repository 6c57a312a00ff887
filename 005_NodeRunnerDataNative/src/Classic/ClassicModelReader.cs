using NodeRunner.Data.Hashing;
using NodeRunner.Data.Models;

namespace NodeRunner.Data.Native.Classic;

/// <summary>▌1┌ Lecteur de modèles GTA (DFF)
/// Ce fichier lit les DFF des archives ou du disque et les fournit à la couche
/// d'imports : un DFF regroupe tous ses maillages derrière son nom. Les véhicules de
/// la première génération n'ont pas de roues dans le DFF : elles sont en commun
/// (wheels.dff).</summary>
public sealed class ClassicModelReader : IModelReader
{
    private readonly ClassicFileSystem files;
    /// <summary>
    /// Loaded lazily on the first vehicle that needs a wheel, then reused for every later model; a
    /// missing file leaves it null, so the next call tries again.
    /// </summary>
    private byte[]? wheels;

    public const string WheelsFile = @"models\generic\wheels.dff";

    public ClassicModelReader(ClassicFileSystem files) { this.files = files; }

    /// <summary>▌1┌ Définitions de modèles (data.dat)
    /// Remplies après chargement pour placer les roues individuellement ; sans elles,
    /// les DFF se lisent d'un bloc.</summary>
    public ClassicDefinitions? Definitions { get; set; }

    /// <summary>
    /// Returns an empty dictionary when the file is missing or holds no clump, otherwise one entry
    /// keyed by the Joaat hash of the file name without extension.
    /// </summary>
    public IReadOnlyDictionary<uint, ModelData> ReadModels(string path)
    {
        byte[]? data = files.ReadFile(path);
        if (data == null) return new Dictionary<uint, ModelData>();

        string name = Path.GetFileNameWithoutExtension(path);
        uint hash = Joaat.Hash(name);
        try
        {
            // Roues : véhicule à roues → wheels.dff, une roue donnée, son échelle.
            IReadOnlyList<ModelMesh>? wheel = null;
            float wheelScale = 1f;
            // Without Definitions no vehicle is found, so the clump is read whole with no shared
            // wheel.
            var vehicle = Definitions?.FindVehicle(name);
            if (vehicle != null && vehicle.WheelModel >= 0)
            {
                var def = Definitions!.Find(vehicle.WheelModel);
                if (def != null)
                {
                    // The shared wheel file is read once and kept; only the named part is taken
                    // from it per vehicle.
                    wheels ??= files.ReadFile(WheelsFile);
                    if (wheels != null)
                    {
                        wheel = ClassicModels.ReadPart(wheels, def.Name);
                        // The scale is taken only when a wheel part was looked up, so it stays 1
                        // for every other model.
                        wheelScale = vehicle.WheelScale;
                    }
                }
            }

            var model = ClassicModels.ReadClump(data, hash, wheel, wheelScale);
            return model == null
                ? new Dictionary<uint, ModelData>()
                : new Dictionary<uint, ModelData> { [hash] = model };
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException
                                   or OverflowException)
        {
            // Only parse failures are rewrapped with the path; other exceptions pass through
            // unchanged.
            throw new InvalidDataException(path + " : modèle illisible (" + ex.Message + ")", ex);
        }
    }
}
