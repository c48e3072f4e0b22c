/*
 * Rewrites the crafting station, category and build cost of a fixed set of build-piece prefabs
 * once the scene's prefab list is available. SetupBuildPieces first resolves the crafting stations
 * from that list and stores the list, then passes each listed piece name it finds to
 * EditBuildPiece. EditBuildPiece clears the piece's cost and rebuilds it by piece name.
 * Requirements are built from item prefabs looked up in the stored list, so SetupBuildPieces must
 * run before any of the requirement helpers, and ApplyPortalRecipeIfReady does nothing until it
 * has. The portal piece's cost comes from a text recipe in the configuration, which is parsed into
 * requirements; when that text is invalid, a default recipe string is parsed instead.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DrameVia;

public class BuildPieceBuilder
{
    /// <summary>
    /// Prefab names to edit; a name with no matching prefab is logged and skipped rather than
    /// stopping the loop.
    /// </summary>
    private readonly string[] piecesNames = BuildPieceList.buildPieces;
    /// <summary>
    /// Prefab list from the last SetupBuildPieces call, used by every item and station lookup
    /// below; null until that call, which is what ApplyPortalRecipeIfReady and TryParsePortalRecipe
    /// check for.
    /// </summary>
    private List<GameObject> list;
    /// <summary>
    /// Filled by setupTables; some of these fall back to another station when missing, while others
    /// stay null.
    /// </summary>
    private CraftingStation workbench, tannery, runeForge, alchemyLab, grill, fletcher;
    private CraftingStation blackforge, forge, cauldron, stonecutter;

    public void SetupBuildPieces(List<GameObject> list)
    {
        // Stations are resolved before the loop so EditBuildPiece can assign them; the list is
        // stored afterwards, before any requirement is created from it.
        setupTables(list);
        this.list = list;

        foreach (var name in piecesNames)
        {
            // Exact, case-sensitive name match; only the first prefab with that name is edited.
            var item = list.Find(x => x.name == name);
            if (item == null)
            {
                Debug.LogWarning("Cant find buildpiece with name: " + name);
                continue;
            }

            EditBuildPiece(item);
        }
    }

    /// <summary>
    /// Every edited piece starts with an empty cost and the workbench as its station, so a name
    /// without a case below ends up free to build at the workbench.
    /// </summary>
    private void EditBuildPiece(GameObject gameObject)
    {
        var piece = gameObject.GetComponent<Piece>();
        // Starting from an empty array lets AddResources append to it without keeping the prefab's
        // original costs.
        piece.m_resources = new Piece.Requirement[0];
        SetStation(piece, workbench);

        switch (gameObject.name)
        {
            
            case "railtrackSwitchRight_bal":
            case "railtrackSwitchLeft_bal":
            // Example: railtrack4m_bal ends up costing 8 IronNails, 8 Wood and 2 GreydwarfEye at
            // the forge; the pieces in the next group cost half as many nails and half as much
            // wood.
            case "railtrack4m_bal":
                SetStation(piece, forge);
                piece.m_resources = new Piece.Requirement[0];
                AddResources(piece, "IronNails", 8);
                AddResources(piece, "Wood", 8);
                AddResources(piece, "GreydwarfEye", 2);
                piece.m_category = Piece.PieceCategory.Misc;
                break;
            case "railtrackRamp_bal":
            case "railtrackRamp45_bal":
            case "railtrack_bal":
                SetStation(piece, forge);
                piece.m_resources = new Piece.Requirement[0];
                AddResources(piece, "IronNails", 4);
                AddResources(piece, "Wood", 4);
                AddResources(piece, "GreydwarfEye", 2);
                piece.m_category = Piece.PieceCategory.Misc;
                break;
            
            case "RailPowerWagon_bal":
                SetStation(piece, forge);
                piece.m_resources = new Piece.Requirement[0];
                // If the bundle item is not in the list, createReq takes its alternative branch,
                // which with the default arguments gives a requirement of amount 0.
                AddResources(piece, "CartBundleItemPower_bal", 1);
                piece.m_category = Piece.PieceCategory.Misc;
                break;
            
            case "RailCargoWagon_bal":
                SetStation(piece, forge);
                piece.m_resources = new Piece.Requirement[0];
                AddResources(piece, "CartBundleItemCargo_bal", 1);
                piece.m_category = Piece.PieceCategory.Misc;
                break;
            case "piece_obeliskPortal_bal":
                // setupTables replaces a missing stonecutter with the workbench, so this station
                // may be the workbench.
                SetStation(piece, stonecutter);
                ApplyPortalRecipe(piece);
                piece.m_category = Piece.PieceCategory.Misc;
                break;
        }
    }

    /// <summary>
    /// Tries the configured recipe first, then DefaultPortalBuildRecipe; if both fail, the piece
    /// keeps its current cost, which during EditBuildPiece is the empty array set just before.
    /// </summary>
    private void ApplyPortalRecipe(Piece piece)
    {
        if (!TryParsePortalRecipe(Launch.GetPortalBuildRecipe(), out var recipeResources))
        {
            Debug.LogWarning(Launch.projectName + ": Invalid Portal.BuildRecipe config. Using default recipe: " + Launch.DefaultPortalBuildRecipe);
            if (!TryParsePortalRecipe(Launch.DefaultPortalBuildRecipe, out recipeResources))
            {
                Debug.LogError(Launch.projectName + ": Default portal recipe could not be resolved. Existing recipe was left unchanged.");
                return;
            }
        }

        // Assigned only after a whole recipe has parsed, so a partly valid recipe never reaches
        // the piece.
        piece.m_resources = recipeResources;
    }

    /// <summary>
    /// Launch calls this when the portal recipe setting changes; it returns quietly before
    /// SetupBuildPieces has stored the list or when the portal prefab is not in it.
    /// </summary>
    public void ApplyPortalRecipeIfReady()
    {
        if (list == null)
        {
            return;
        }

        var piece = list.Find(x => x != null && x.name == "piece_obeliskPortal_bal");
        if (piece == null)
        {
            return;
        }

        var pieceComponent = piece.GetComponent<Piece>();
        if (pieceComponent == null)
        {
            Debug.LogWarning(Launch.projectName + ": Piece component missing on piece_obeliskPortal_bal");
            return;
        }

        ApplyPortalRecipe(pieceComponent);
    }

    /// <summary>
    /// Parses "Name:Amount" entries separated by commas; for example "Stone:10,Iron:2" gives two
    /// recoverable requirements of 10 and 2 with no per-level amount. It returns false with
    /// requirements left null on blank text, a missing list, an entry without a usable colon, an
    /// amount that is not a positive integer, a repeated name, an unknown prefab or a prefab
    /// without ItemDrop.
    /// </summary>
    private bool TryParsePortalRecipe(string recipe, out Piece.Requirement[] requirements)
    {
        requirements = null;
        if (string.IsNullOrWhiteSpace(recipe) || list == null)
        {
            return false;
        }

        // RemoveEmptyEntries lets "Stone:10,,Iron:2" or a trailing comma still parse; a segment of
        // only spaces is kept, and after trimming it fails the separator check.
        var requirementParts = recipe.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (requirementParts.Length == 0)
        {
            return false;
        }

        var parsed = new List<Piece.Requirement>();
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var part in requirementParts)
        {
            var entry = part.Trim();
            // The split is at the last colon: "Stone:10" gives the name "Stone" and the text "10",
            // while ":5" (colon at index 0) and "Stone:" (colon as the last character) are
            // rejected.
            var amountSeparator = entry.LastIndexOf(':');
            if (amountSeparator <= 0 || amountSeparator >= entry.Length - 1)
            {
                return false;
            }

            var itemName = entry.Substring(0, amountSeparator).Trim();
            var amountText = entry.Substring(amountSeparator + 1).Trim();
            // The name set uses ordinal comparison, so "Stone:1,Stone:2" fails but "stone" and
            // "Stone" count as different names.
            if (itemName.Length == 0 || !int.TryParse(amountText, out var amount) || amount <= 0 || !seen.Add(itemName))
            {
                return false;
            }

            // The scene prefab list is searched first; ObjectDB is consulted only when it exists
            // and the list has no match.
            var itemObject = list.Find(x => x != null && x.name == itemName);
            if (itemObject == null && ObjectDB.instance != null)
            {
                itemObject = ObjectDB.instance.GetItemPrefab(itemName);
            }

            if (itemObject == null)
            {
                Debug.LogWarning(Launch.projectName + ": Portal recipe item not found: " + itemName);
                return false;
            }

            var item = itemObject.GetComponent<ItemDrop>();
            if (item == null)
            {
                Debug.LogWarning(Launch.projectName + ": Portal recipe prefab has no ItemDrop: " + itemName);
                return false;
            }

            parsed.Add(new Piece.Requirement
            {
                m_resItem = item,
                m_amount = amount,
                m_amountPerLevel = 0,
                m_recover = true
            });
        }

        requirements = parsed.ToArray();
        return requirements.Length > 0;
    }

    /// <summary>
    /// A value of -1 for any numeric argument keeps the component's current value. The fuel item is
    /// looked up through FindItem, so an unknown name sets Wood as the fuel.
    /// </summary>
    private void setFireplaceFuelItem(Piece piece, string name, int startFuel = -1, int maxFuel = -1,
        float secPerFuel = -1)
    {
        var component = piece.GetComponent<Fireplace>();
        component.m_fuelItem = FindItem(list, name).GetComponent<ItemDrop>();
        component.m_startFuel = startFuel != -1 ? startFuel : component.m_startFuel;
        component.m_maxFuel = maxFuel != -1 ? maxFuel : component.m_maxFuel;
        component.m_secPerFuel = secPerFuel != -1 ? secPerFuel : component.m_secPerFuel;
    }

    private void SetStation(Piece piece, CraftingStation station)
    {
        piece.m_craftingStation = station;
    }

    /// <summary>
    /// With remove set, the cost array is rebuilt without the entries whose item prefab has that
    /// name, and amount is ignored; otherwise every matching entry's amount is changed on the
    /// existing requirement objects.
    /// </summary>
    private void EditResource(Piece piece, string itemName, int amount, bool remove = false)
    {
        if (remove)
        {
            var list = new List<Piece.Requirement>();
            foreach (var x in piece.m_resources)
                if (x.m_resItem.gameObject.name != itemName)
                    list.Add(x);
            piece.m_resources = list.ToArray();
        }
        else
        {
            foreach (var x in piece.m_resources)
                if (x.m_resItem.gameObject.name == itemName)
                    x.m_amount = amount;
        }
    }

    /// <summary>
    /// Copies the current array, appends one requirement and replaces the array; m_resources must
    /// not be null, which EditBuildPiece ensures by setting an empty array first.
    /// </summary>
    private void AddResources(Piece piece, string itemName, int amount, int amountPerLevel = 0, string altItem = "",
        int altAmount = 0, int altAmountPerLevel = 0)
    {
        var list = new List<Piece.Requirement>();
        list.AddRange(piece.m_resources);

        var req = createReq(itemName, amount, amountPerLevel, altItem, altAmount, altAmountPerLevel);
        list.Add(req);

        piece.m_resources = list.ToArray();
    }

    /// <summary>
    /// The item is looked up by exact name in the stored list and used with amount and
    /// amountPerLevel. If it is missing, the requirement uses the altItem prefab with the alt
    /// amounts instead, or Wood when FindItem cannot find altItem either; altAmount defaults to 0.
    /// </summary>
    private Piece.Requirement createReq(string name, int amount, int amountPerLevel, string altItem = "",
        int altAmount = 0, int altAmountPerLevel = 0)
    {
        var req = new Piece.Requirement();
        req.m_recover = true;

        var prefab = list.Find(x => x.name == name);
        if (prefab != null)
        {
            var item = prefab.GetComponent<ItemDrop>();

            req.m_amount = amount;
            req.m_amountPerLevel = amountPerLevel;
            req.m_resItem = item;
        }
        else
        {
            prefab = FindItem(list, altItem);
            var item = prefab.GetComponent<ItemDrop>();

            req.m_amount = altAmount;
            req.m_amountPerLevel = altAmountPerLevel;
            req.m_resItem = item;
        }


        return req;
    }

    /// <summary>
    /// When nothing matches, station lookups return null; item lookups log a warning and return the
    /// Wood prefab, which is itself null if the list has no Wood.
    /// </summary>
    private GameObject FindItem(List<GameObject> list, string name, bool isStation = false)
    {
        var result = list.Find(x => x.name == name);

        if (result != null)
            return result;
        if (result == null & isStation)
            return null;

        Debug.LogWarning(Launch.projectName + ": Item Not Found - " + name + ", Replaced With Wood");
        var wood = list.Find(x => x.name == "Wood");
        return wood;
    }

    /// <summary>
    /// Returns null when the prefab is missing or has no CraftingStation component.
    /// </summary>
    private CraftingStation FindStation(List<GameObject> list, string name)
    {
        var g = FindItem(list, name, true);
        if (g != null)
            return g.GetComponent<CraftingStation>();
        return null;
    }

    /// <summary>
    /// Copies the font, colour, size and material settings of the "Sign" prefab's text widget onto
    /// the given sign; it does nothing when there is no "Sign" prefab.
    /// </summary>
    private void getSignToWork(Piece newSign)
    {
        var signRef = list.Find(x => x.name == "Sign");
        if (signRef != null)
        {
            Debug.LogWarning("Fixing sign values");
            var textMesh = signRef.GetComponent<Sign>().m_textWidget;
            var textMeshCurrent = newSign.GetComponent<Sign>().m_textWidget;

            textMeshCurrent.font = textMesh.font;
            textMeshCurrent.color = textMesh.color;
            textMeshCurrent.fontSize = textMesh.fontSize;
            textMeshCurrent.fontStyle = textMesh.fontStyle;
            textMeshCurrent.fontSizeMax = textMesh.fontSizeMax;
            textMeshCurrent.fontFeatures = textMesh.fontFeatures;
            textMeshCurrent.fontSharedMaterial = textMesh.fontSharedMaterial;
            textMeshCurrent.fontSharedMaterials = textMesh.fontSharedMaterials;
            textMeshCurrent.fontMaterial = textMesh.fontMaterial;
            textMeshCurrent.fontMaterials = textMesh.fontMaterials;
        }
    }

    /// <summary>
    /// Fallbacks: tannery and fletcher use the workbench, runeForge uses the forge, alchemyLab and
    /// grill use the cauldron, and stonecutter uses the workbench. Workbench, blackforge, forge and
    /// cauldron only log a warning and stay null, so a fallback can be null too. Each fallback
    /// target is resolved before the stations that depend on it.
    /// </summary>
    private void setupTables(List<GameObject> list)
    {
        workbench = FindStation(list, "piece_workbench");
        if (workbench == null) Debug.LogWarning("Did not foundpiece_workbench");

        tannery = FindStation(list, "piece_tannery");
        if (tannery == null) tannery = workbench;

        blackforge = FindStation(list, "blackforge");
        if (blackforge == null) Debug.LogWarning("Did not foundblackforge");

        forge = FindStation(list, "forge");
        if (forge == null) Debug.LogWarning("Did not foundforge");

        cauldron = FindStation(list, "piece_cauldron");
        if (cauldron == null) Debug.LogWarning("Did not foundpiece_cauldron");

        runeForge = FindStation(list, "piece_runeforge");
        if (runeForge == null) runeForge = forge;

        alchemyLab = FindStation(list, "piece_alchemylab");
        if (alchemyLab == null) alchemyLab = cauldron;

        grill = FindStation(list, "piece_grill");
        if (grill == null) grill = cauldron;

        fletcher = FindStation(list, "piece_fletcher");
        if (fletcher == null) fletcher = workbench;

        stonecutter = FindStation(list, "piece_stonecutter");
        if (stonecutter == null)
        {
            Debug.LogWarning("Did not foundpiece_stonecutter");
            stonecutter = workbench;
        }
    }
}
