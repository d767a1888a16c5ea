/*
 * A rebuild's assembler: made from the current one (its Template), it takes over every part of it
 * (body, garments, wig, shells, cards, nodes and the rest) and differs only in Hidden, the body
 * triangles the rebuild hides. The named parts read the current state: the welded body the item
 * shells are built on, the shoes and other items worn, the wig, the garment and the baked cloth.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NorroRia.Appearance;
using NorroRia.Bake;
using NorroRia.Pattern;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>A baked cloth and the body triangles hidden under it.</summary>
    public sealed record Burned(BakeData Bake, bool[]? OutsideSkin);

    private BodyShellBuilder.WeldedBody? _welded;

    /// <summary>What a rebuild is made from: this assembler as it stands.</summary>
    public SceneAssembler Template => this;
    /// <summary>The welded body of BodySkin that item shells are built on (null before a body).</summary>
    public BodyShellBuilder.WeldedBody? Builder =>
        BodySkin is null ? null : _welded?.Seed == BodySkin ? _welded : _welded = new(BodySkin);
    /// <summary>Each seed vertex's welded vertex.</summary>
    public int[]? Correspondence => Builder?.WeldOf;
    /// <summary>Each welded vertex's seed vertex.</summary>
    public int[]? BodyRepresentative => Builder?.Representative;
    /// <summary>Items worn as shells with a sole.</summary>
    public IReadOnlyList<string> Shoes => _shells.Where(s => s.HasSole).Select(s => s.ItemId).ToList();
    /// <summary>The other shells and the cards.</summary>
    public IReadOnlyList<string> Accessories => _shells.Where(s => !s.HasSole).Select(s => s.ItemId).Concat(CardIds).ToList();
    /// <summary>The wig worn (its glb), or null.</summary>
    public string? Groom => WigGlbPath;
    public GarmentOnBody.Built? Cloth => Garment;
    /// <summary>The first baked cloth worn, or null.</summary>
    public Burned? Burn => _bakedGarments.Count == 0 ? null : new(_bakedGarments[0].Bake, HiddenBodyTriangles);
    /// <summary>The body triangles a rebuild hides (null: none); the page puts them on the body.</summary>
    public bool[]? Hidden { get; private set; }

    /// <summary>
    /// Takes over every field of template, so the scene's nodes stay as they are; the named parts
    /// are template's own and come with it. The modesty cover reads its state from this one.
    /// </summary>
    public SceneAssembler(SceneAssembler template, BodyShellBuilder.WeldedBody? builder = null, int[]? correspondence = null,
        BodyMeshLoader.BodyPattern? pattern = null, IReadOnlyList<string>? shoes = null, IReadOnlyList<string>? accessories = null,
        string? groom = null, GarmentOnBody.Built? cloth = null, BodySeedSkin.Result? bodySkin = null, int[]? bodyRepresentative = null,
        Burned? burn = null, bool[]? burnOut = null, bool[]? hidden = null)
    {
        foreach (var f in typeof(SceneAssembler).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            f.SetValue(this, f.GetValue(template));
        Hidden = hidden;
        _cover?.Follow(ModestyState);
    }
}
