/*
 * Translates the editor's French interface text into English by looking up the French text itself.
 * The strings are kept as pairs in several grouped arrays. Common holds shared menu, history and
 * camera bookmark wording, and Library holds the prop library panel, mouse placement and
 * prop-from-image texts. Build reads those groups in a fixed order and copies every pair into one
 * dictionary, so a caller gets a single lookup table. Both sides of each pair carry the same
 * placeholders, line breaks and "##" suffixes, so formatting arguments and any text after "##"
 * stay the same whichever language is shown.
 */
using System;
using System.Collections.Generic;

namespace NodeRunner.Editor.Localization;

/// <summary>
/// The English translations: first the French text, then its translation. Keys are the
/// French texts themselves.
/// </summary>
public static partial class English
{
    /// <summary>
    /// This is an expression-bodied property, so every read builds a new array of tuples, and each
    /// Build call pays that cost again. The first text of each tuple becomes the key and must match
    /// the French text exactly, accents and double spaces included, as in "{0}  Signets de caméra".
    /// Numbered slots must line up across columns: with arguments 3 and 3, "Signet {0} vide :
    /// Ctrl+Maj+{1}..." gives "Bookmark 3 is empty: Ctrl+Shift+3 saves the current view." Each key
    /// has one English text, so "Annuler" reads Undo wherever it is looked up. Equal pairs such as
    /// "Online" still become keys that map to themselves.
    /// </summary>
    static (string Fr, string En)[] Common =>
    [
        ("Enregistrer", "Save"),
        ("Annuler", "Undo"),
        ("Rétablir", "Redo"),
        ("Fermer", "Close"),
        ("Supprimer", "Delete"),
        ("Copier", "Copy"),
        ("Coller", "Paste"),
        ("Ouvrir", "Open"),
        ("Rechercher", "Search"),
        ("Automatique", "Automatic"),
        ("Aucun projet", "No project"),
        ("Interface", "Interface"),
        ("Online", "Online"),
        ("Solo", "Story mode"),
        ("Suppr", "Del"),
        ("Fin", "End"),
        ("Oui", "Yes"),
        ("et", "and"),
        ("Non", "No"),
        ("Origine", "Default"),
        ("Calques", "Layers"),
        ("Caméra", "Camera"),
        ("Édition", "Edit"),
        ("Grille au sol", "Ground grid"),
        ("{0}  Signets de caméra", "{0}  Camera bookmarks"),
        ("{0}  Changer de jeu", "{0}  Change game"),
        ("NodeRunner redémarre sur le jeu choisi.", "NodeRunner restarts on the chosen game."),
        ("NodeRunner n'a pas pu redémarrer : {0}\nRelancez-le à la main.", "NodeRunner could not restart: {0}\nStart it again by hand."),
        ("Signet {0}", "Bookmark {0}"),
        ("Signet {0} (remplace)", "Bookmark {0} (replace)"),
        ("Signet {0} (vide)", "Bookmark {0} (empty)"),
        ("Signet {0} : {1}, {2}, {3}", "Bookmark {0}: {1}, {2}, {3}"),
        ("Signet {0} vide : Ctrl+Maj+{1} enregistre la vue actuelle.", "Bookmark {0} is empty: Ctrl+Shift+{1} saves the current view."),
        ("Vue enregistrée dans le signet {0} : Ctrl+{1} pour y revenir.", "View saved in bookmark {0}: Ctrl+{1} to come back to it."),
        ("Enregistrer la vue actuelle dans", "Save the current view in"),
        ("Oublier un signet", "Forget a bookmark"),
        ("Ctrl+Maj+{0}", "Ctrl+Shift+{0}"),
        ("Ctrl+Maj+1 à 9", "Ctrl+Shift+1 to 9"),
        ("Ctrl+1 à 9", "Ctrl+1 to 9"),
        ("Enregistrer la vue dans un signet de caméra", "Save the view in a camera bookmark"),
        ("Revenir à un signet de caméra", "Go back to a camera bookmark"),
        ("Afficher le panneau Historique", "Show the History panel"),
        ("Cliquez sur une ligne pour revenir à ce moment ; les lignes grises peuvent être rétablies.", "Click a row to go back to that moment; grey rows can be redone."),
        ("Dans ce jeu, la carte se consulte sans être modifiée.", "In this game, the map can be viewed but not changed."),
        ("Début (carte telle qu'ouverte)", "Start (map as opened)"),
        ("Invité d'une session Online : Ctrl+Z et Ctrl+Y passent par l'hôte, la liste se consulte seulement.", "Guest of an Online session: Ctrl+Z and Ctrl+Y go through the host, the list is read-only."),
        ("État enregistré", "Saved state"),
        ("Historique", "History"),
        ("l'hôte", "the host"),
        ("Occlusion", "Occlusion"),
        ("Propriétés", "Properties"),
        ("Scène", "Scene"),
        ("État", "Status"),
        ("Visionneuse", "Model viewer"),
        ("Explorateur d'archives", "Archive explorer"),
        ("Texte", "Text"),
        ("Projet", "Project"),
        ("Erreurs", "Errors"),
        ("Exporter en ressource FiveM", "Export as FiveM resource"),
        ("Nouveau projet", "New project"),
        ("Paramètres d'affichage", "Display settings"),
    ];

    /// <summary>
    /// Merges every translation group into one table. It reads each group property in the listed
    /// order and writes its pairs through the indexer. If a French text appears in two groups, this
    /// does not throw: the pair from the later group replaces the earlier one. For example, a key
    /// found in both Common and Library would keep the Library English text, because Library is
    /// read after Common. Each call allocates a new dictionary and new group arrays, so a caller
    /// that keeps the result avoids rebuilding everything on every lookup.
    /// </summary>
    static Dictionary<string, string> Build()
    {
        // A starting capacity of 4096 lets the table hold that many entries before it has to
        // resize. Past that it grows on its own and nothing is lost, so the number only affects
        // allocation, not results. Ordinal comparison matches keys on exact UTF-16 code units, so
        // "Édition", "édition" and "Edition" are three different keys, and the current culture
        // never changes a lookup. A precomposed "É" and an "E" followed by a combining accent also
        // count as different keys, even though they look the same on screen.
        var map = new Dictionary<string, string>(4096, StringComparer.Ordinal);
        // This array fixes the order in which groups are read, and that order decides which
        // English text wins when a French key is duplicated. Common comes first, so any later
        // group can override its wording. Peds is read last, so its pairs override all the others.
        // Moving a group in this list changes results only for keys shared between groups. Adding
        // a new group property has no effect until it is listed here, because Build reads only the
        // groups named in this array.
        foreach (var group in new[] { Common, Main, Panels, Properties, Settings, Windows, Viewer, Library, Peds })
        {
            // Each tuple is deconstructed by position into the French key and the English value.
            // The Fr and En names play no part here, so French must come first inside every tuple,
            // or the English text would become the key. Writing through the indexer rather than
            // Add is what lets a repeated key overwrite the earlier pair instead of raising an
            // exception. Within one group, a repeated French text likewise keeps only its last
            // English text.
            foreach (var (fr, en) in group)
                map[fr] = en;
        }
        // Returns the filled table as a plain mutable Dictionary, so whoever holds it can add or
        // change entries; nothing else in this class keeps a reference to it. If every group were
        // empty, the result would be an empty dictionary rather than null, and any lookup would
        // simply find no key.
        return map;
    }

    // The props library panel and the "place a prop with the mouse" flow.
    static (string Fr, string En)[] Library =>
    [
        // Panel "Bibliothèque de props".
        ("(racine de la bibliothèque)", "(root of the library)"),
        (".zip...##library_zip", ".zip...##library_zip"),
        ("Ajoute un pack livré en archive .zip (un .rar ou un .7z est à décompresser d'abord).", "Adds a pack delivered as a .zip archive (extract a .rar or .7z first)."),
        ("Ajouter un pack (.zip)...", "Add a pack (.zip)..."),
        ("Ajouter un pack (dossier)...", "Add a pack (folder)..."),
        ("Ajouter un pack de props (.zip) à la bibliothèque", "Add a prop pack (.zip) to the library"),
        ("Après avoir copié ou retiré un pack à la main dans le dossier : recharge la carte.", "After copying or removing a pack by hand in the folder: reloads the map."),
        ("Archives .zip (*.zip)|*.zip", ".zip archives (*.zip)|*.zip"),
        ("Bibliothèque", "Library"),
        ("Bibliothèque de props", "Prop library"),
        ("Bibliothèque vide. Ajoute un pack de props addons (dossier d'une ressource FiveM ou .zip avec ses .ytyp, .ydr et .ytd) : ses props seront disponibles dans tous les projets.", "Empty library. Add a pack of addon props (a FiveM resource folder or a .zip with its .ytyp, .ydr and .ytd): its props will be available in every project."),
        ("Choisis le pack de props à ajouter à la bibliothèque (dossier d'une ressource FiveM ou dossier stream).", "Choose the prop pack to add to the library (FiveM resource folder or stream folder)."),
        ("Copie un pack (dossier d'une ressource FiveM, dossier stream) dans la bibliothèque, puis recharge la carte.", "Copies a pack (FiveM resource folder, stream folder) into the library, then reloads the map."),
        ("Copie un pack de props addons (ressource FiveM, dossier stream) dans la bibliothèque :\nses props sont disponibles dans tous les projets (Visionneuse > Bibliothèque > Placer).", "Copies a pack of addon props (FiveM resource, stream folder) into the library:\nits props are available in every project (Viewer > Library > Place)."),
        (@"Documents\NodeRunner\Bibliothèque", @"Documents\NodeRunner\Bibliothèque"),
        ("Dossier de la bibliothèque de props (un sous-dossier par pack).", "Prop library folder (one subfolder per pack)."),
        ("Dossier de la bibliothèque inaccessible : {0}", "Library folder not accessible: {0}"),
        ("La bibliothèque a déjà un pack « {0} ». Le remplacer ?", "The library already has a pack \"{0}\". Replace it?"),
        ("Le pack n'a pas pu être ajouté :\n{0}", "The pack could not be added:\n{0}"),
        ("Ouvrir le dossier de la bibliothèque", "Open the library folder"),
        ("Ouvrir le dossier de la bibliothèque (après y avoir copié ou retiré un pack à la main : bouton Recharger)", "Open the library folder (after copying or removing a pack by hand: Reload button)"),
        ("Pack « {0} » ajouté à la bibliothèque, carte rechargée (Visionneuse > Bibliothèque).", "Pack \"{0}\" added to the library, map reloaded (Viewer > Library)."),
        ("Packs de props addons partagés par tous les projets (un sous-dossier par pack). Changer de dossier recharge la carte.", "Addon prop packs shared by every project (one subfolder per pack). Changing the folder reloads the map."),
        ("Prop ou pack", "Prop or pack"),
        ("Props addons de ta bibliothèque, utilisables dans tous les projets :\n{0}\nÀ l'export FiveM, seuls les fichiers des props placés sont copiés dans la ressource.", "Addon props of your library, usable in every project:\n{0}\nOn FiveM export, only the files of the placed props are copied into the resource."),
        ("Relire la bibliothèque", "Reload the library"),
        ("Relire la bibliothèque (recharge la carte)", "Reload the library (reloads the map)"),
        ("aucun fichier .ytyp, .ydr, .ydd, .yft, .ytd ou .ybn dans ce pack", "no .ytyp, .ydr, .ydd, .yft, .ytd or .ybn file in this pack"),
        ("ce dossier fait déjà partie de la bibliothèque", "this folder is already part of the library"),
        ("seuls les dossiers et les archives .zip sont pris en charge (décompresse d'abord un .rar ou un .7z)", "only folders and .zip archives are supported (extract a .rar or .7z first)"),
        ("{0}  Ajouter un pack...##library_add", "{0}  Add a pack...##library_add"),
        ("{0}  Bibliothèque de props", "{0}  Prop library"),
        ("{0} fichier(s) de la bibliothèque", "{0} library file(s)"),
        ("Pack : {0}\n{1}", "Pack: {0}\n{1}"),
        (".zip...##library_empty_zip", ".zip...##library_empty_zip"),
        ("Ajouter un pack (dossier d'une ressource FiveM ou dossier stream)...", "Add a pack (FiveM resource folder or stream folder)..."),
        ("Ajouter un pack livré en .zip...", "Add a pack delivered as a .zip..."),
        ("Astuce : on peut aussi glisser le dossier ou le .zip du pack sur la fenêtre de NodeRunner.", "Tip: you can also drop the pack's folder or .zip onto the NodeRunner window."),
        ("Aucun favori : survole une vignette et clique sur l'étoile.", "No favourites: hover a picture and click the star."),
        ("Bibliothèque de props addons : vignettes, packs, favoris ; glisser un prop dans la vue 3D pour le placer.", "Addon prop library: pictures, packs, favourites; drag a prop into the 3D view to place it."),
        ("Choisis d'abord un prop dans la liste.", "Choose a prop in the list first."),
        ("Ouvre d'abord un projet pour placer ce prop.", "Open a project first to place this prop."),
        ("Ouvre le prop dans la visionneuse (pièces, textures, capture).", "Opens the prop in the viewer (parts, textures, capture)."),
        ("Ouvre ou crée d'abord un projet pour placer un prop.", "Open or create a project first to place a prop."),
        ("Ouvre ou crée d'abord un projet.", "Open or create a project first."),
        ("Le prop suit la souris dans la vue 3D : un clic le pose, Échap termine (aussi : double-clic, ou glisser la vignette dans la vue 3D).", "The prop follows the mouse in the 3D view: a click places it, Escape ends (also: double-click, or drag the picture into the 3D view)."),
        ("Pose : {0}", "Placing: {0}"),
        ("({0} posé(s))", "({0} placed)"),
        ("Clic : poser · Molette ou {0} : tourner (Maj + molette : 15°) · Échap : terminer", "Click: place · Wheel or {0}: turn (Shift + wheel: 15°) · Escape: end"),
        ("Terminer##placement_end", "Done##placement_end"),
        ("Arrête la pose et sélectionne les props posés (aussi : Échap).", "Stops placing and selects the props placed (also: Escape)."),
        ("Molette (pendant la pose)", "Wheel (while placing)"),
        ("Tourner le prop de 45° (Maj : 15°)", "Turn the prop by 45° (Shift: 15°)"),
        ("Échap (pendant la pose)", "Escape (while placing)"),
        ("Terminer la pose", "End placing"),
        ("Tourner le prop en cours de pose", "Turn the prop being placed"),
        ("Relâche dans la vue 3D pour le poser à cet endroit.", "Release in the 3D view to put it there."),
        ("Props du jeu", "Game props"),
        ("Taille des vignettes", "Picture size"),
        ("Tous les packs ({0})", "All packs ({0})"),
        ("{0}\nPack : {1}\nDouble-clic : placer · glisser dans la vue 3D : placer à cet endroit · clic droit : plus", "{0}\nPack: {1}\nDouble-click: place · drag into the 3D view: place there · right-click: more"),
        ("{0}\n{1} (prop du jeu)\nDouble-clic : placer · glisser dans la vue 3D : placer à cet endroit · clic droit : plus", "{0}\n{1} (game prop)\nDouble-click: place · drag into the 3D view: place there · right-click: more"),
        ("{0}  Ajouter aux favoris", "{0}  Add to favourites"),
        ("{0}  Ajouter un pack...##library_empty", "{0}  Add a pack...##library_empty"),
        ("{0}  Favoris ({1})", "{0}  Favourites ({1})"),
        ("{0}  Ouvrir le dossier du pack", "{0}  Open the pack's folder"),
        ("{0}  Placer avec la souris", "{0}  Place with the mouse"),
        ("{0}  Retirer des favoris", "{0}  Remove from favourites"),
        ("« {0} » ressemble à un pack de props addons.\n\nOui : l'ajouter à la bibliothèque (disponible dans tous les projets).\nNon : l'importer comme un mapping (projet).", "\"{0}\" looks like a pack of addon props.\n\nYes: add it to the library (available in every project).\nNo: import it as a mapping (project)."),
        ("{0}  Prop depuis une image...", "{0}  Prop from an image..."),
        ("Prop depuis une image", "Prop from an image"),
        ("Fait un médaillon en 3D à partir d'une image (insigne, logo), avec sa collision, et l'ajoute à la bibliothèque de props.", "Makes a 3D medallion from an image (badge, logo), with its collision, and adds it to the prop library."),
        ("et sa collision. Il est ajouté à la bibliothèque de props : à placer ensuite comme les autres, puis à exporter pour FiveM. ", "and its collision. It is added to the prop library: place it like the others, then export it for FiveM. "),
        ("Une plaque avec l'image sur sa face (un insigne, un logo), son bord de la couleur du tour de l'image, ", "A plaque with the image on its face (a badge, a logo), its edge in the colour of the image's rim, "),
        ("La forme suit l'image : ronde si ses coins sont transparents (un insigne rond), sinon un rectangle à ses proportions.", "The shape follows the image: round if its corners are transparent (a round badge), otherwise a rectangle of its proportions."),
        ("ronde (coins de l'image transparents)", "round (the image's corners are transparent)"),
        ("rectangle de {0} x {1} m (proportions de l'image)", "rectangle of {0} x {1} m (the image's proportions)"),
        ("Largeur de la plaque dans le jeu (la hauteur suit les proportions de l'image)", "Width of the plaque in the game (the height follows the image's proportions)"),
        ("Image", "Image"),
        ("Image .png, .jpg... (la transparence prend la couleur du tour de l'image)", ".png, .jpg... image (transparent parts take the colour of the image's rim)"),
        ("Image du prop", "Image of the prop"),
        ("aucune image", "no image"),
        ("Nom du prop (archétype) et de ses fichiers .ydr et .ytyp", "Name of the prop (archetype) and of its .ydr and .ytyp files"),
        ("ex. badge_secret_service", "e.g. badge_secret_service"),
        ("Diamètre", "Diameter"),
        ("Largeur du médaillon dans le jeu", "Width of the medallion in the game"),
        ("Épaisseur", "Thickness"),
        ("Dos", "Back"),
        ("Image aussi au dos##image_prop_back", "Image on the back too##image_prop_back"),
        ("ce nom est déjà celui d'un objet du jeu ou d'un projet", "this name is already used by an object of the game or of a project"),
        ("bibliothèque : {0}/{1}.ydr, {2}.ytyp", "library: {0}/{1}.ydr, {2}.ytyp"),
        ("Le prop n'a pas pu être créé :\n{0}", "The prop could not be made:\n{0}"),
        ("Relief", "Relief"),
        ("Hauteur des parties en relief (0 : face plate). Les parties claires de l'image ressortent, ou les foncées.", "Height of the raised parts (0: flat face). The image's bright parts stand out, or its dark ones."),
        ("plat", "flat"),
        ("Faire ressortir les parties foncées##image_prop_dark", "Raise the dark parts##image_prop_dark"),
    ];
}
