/*
 * Loads vehicle paints and vehicle info from game content, each in its own try block, so a failure
 * in one still leaves the other loaded. Errors listed by each loader and any InvalidDataException
 * or IOException it throws are logged; other exceptions propagate to the caller.
 */
using NodeRunner.App.Diagnostics;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Models;
using NodeRunner.Data.Native.Models;
using NodeRunner.Editor.Localization;

namespace NodeRunner.App.World;

/// <summary>Données de contenu des véhicules, chargées avec repli sur des données vides en cas d'erreur.</summary>
internal sealed record VehicleData(VehiclePaints Paints, VehicleInfoCatalog Info)
{
    public static VehicleData Load(GameContent content)
    {
        // These empty values are what gets returned for a part whose load throws a caught
        // exception.
        var paints = VehiclePaints.Empty;
        var info = VehicleInfoCatalog.Empty;

        try
        {
            paints = VehiclePaints.Load(content, new VehiclePaintReader());
            // Errors the loader collected without throwing are logged one by one, under the same
            // label as a thrown failure.
            foreach (var error in paints.Errors)
            {
                ErrorLog.Add(Loc.L("Couleurs des véhicules"), error);
            }
        }
        catch (Exception e) when (e is InvalidDataException or IOException)
        {
            ErrorLog.Add(Loc.L("Couleurs des véhicules"), e);
        }

        try
        {
            info = VehicleInfoCatalog.Load(content);
            foreach (var error in info.Errors)
            {
                ErrorLog.Add(Loc.L("Fiches des véhicules"), error);
            }
        }
        catch (Exception e) when (e is InvalidDataException or IOException)
        {
            ErrorLog.Add(Loc.L("Fiches des véhicules"), e);
        }

        return new VehicleData(paints, info);
    }
}
