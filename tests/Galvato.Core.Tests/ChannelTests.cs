/*
 * Tests the channel-list logic of Galvato.Core: bundling quality variants and choosing among them,
 * quality labels, the sealed bundle cache, category rows with pins and collapse state, category
 * renames, favourite groups, word search and search by the programme now airing, and country codes
 * with their process-wide aliases. Most tests build channels with a local C helper.
 */
namespace Galvato.Core.Tests;

public class ChannelTests
{
    /// <summary>
    /// By default the URL is built from the escaped name and group behind a fixed local address, so
    /// two channels share a URL only when both match; url overrides it, as for the second
    /// separator.
    /// </summary>
    private static Channel C(string name, string group = "DE | Vollprogramm", string? url = null)
        => new(name, group, url ?? "http://127.0.0.1:9/" + Uri.EscapeDataString(name + "|" + group));

    /// <summary>
    /// Three ZDF variants in one group, a separator name twice with different URLs, ZDF HD again in
    /// another group, and two Arte variants; the assertions index into this order (Lineup[0],
    /// Lineup[3]), so reordering changes what they check.
    /// </summary>
    private static readonly Channel[] Lineup =
    [
        C("ZDF HD"), C("Das Erste"), C("ZDF"), C("ZDF 4K"), C("### Sport ###"), C("### Sport ###", url: "http://127.0.0.1:9/sep2"),
        C("ZDF HD", "DE | Backup"), C("Arte SD", "FR | General"), C("Arte FHD (SAT)", "FR | General"),
    ];

    [Fact]
    public void BundlesMergeQualityVariantsAndChooseThePreferredOne()
    {
        var bundles = ChannelBundles.Build(Lineup, CancellationToken.None);

        // Bundles follow first appearance, so the ZDF bundle leads because ZDF HD is listed first.
        // Names lose their quality tag, variants merge only within one group (the Backup ZDF HD
        // stays apart), and the two separators stay two bundles.
        Assert.Equal(["ZDF", "Das Erste", "### Sport ###", "### Sport ###", "ZDF HD", "Arte"], bundles.Select(bundle => bundle.Name));
        var zdf = bundles[0];
        // Variants run from the highest level down: 4K, HD, plain.
        Assert.Equal(["ZDF 4K", "ZDF HD", "ZDF"], zdf.Variants!.Select(variant => variant.Name));
        // The bundle plays its first-listed channel, ZDF HD, not its highest variant.
        Assert.Equal(Lineup[0].Url, zdf.Url);
        // A channel without siblings has no Variants array, yet Expand still yields it.
        Assert.Null(bundles[1].Variants);
        Assert.Equal(["Das Erste"], ChannelBundles.Expand(bundles[1]).Select(channel => channel.Name));

        // There is no FHD variant, so the best one not above FHD is taken: 4K is above it, HD
        // comes next. Asking for 8K, above every variant, gives the top one.
        Assert.Equal("ZDF HD", ChannelBundles.Choose(zdf.Variants!, ChannelQuality.FHD).Name);
        Assert.Equal("ZDF 4K", ChannelBundles.Choose(zdf.Variants!, ChannelQuality.EightK).Name);
        // Below every known level the lowest variant is taken, and an unknown level sorts lowest.
        Assert.Equal("ZDF", ChannelBundles.Choose(zdf.Variants!, ChannelQuality.SD).Name);
        // An exact level wins: Arte SD over Arte FHD (SAT).
        Assert.Equal("Arte SD", ChannelBundles.Choose(bundles[5].Variants!, ChannelQuality.SD).Name);
    }

    [Theory]
    [InlineData("ZDF HD (SAT) RAW", "HD · SAT · RAW")]
    [InlineData("Sky Cinema 4K*", "UHD / 4K*")]
    [InlineData("Arte 1080p", "FHD")]
    [InlineData("Arte (Mobile)", "Mobile")]
    [InlineData("Arte", "Ohne Angabe")]
    public void QualityLabelsNameTheLevelAndDelivery(string name, string label)
    {
        // The level comes first, then delivery tags joined with " · "; 1080p reads as FHD, and a
        // name with no tag gets "Ohne Angabe".
        Assert.Equal(label, ChannelBundles.QualityLabel(name));
    }

    [Fact]
    public void BundleCacheReturnsTheSameBundlesAndSurvivesACorruptFile()
    {
        // Three cache instances share one directory: the first builds and writes, the second reads
        // that file, the third finds junk and must rebuild.
        using var dir = new TempDir();
        var cache = new ChannelBundleCache(dir.Path);
        var aliases = new Dictionary<string, string>();

        var built = cache.Build(Lineup, aliases, CancellationToken.None);
        var file = Assert.Single(Directory.GetFiles(dir.Path, "*.dat"));
        var cached = new ChannelBundleCache(dir.Path).Build(Lineup, aliases, CancellationToken.None);
        File.WriteAllBytes(file, [1, 2, 3, 4]);
        var rebuilt = new ChannelBundleCache(dir.Path).Build(Lineup, aliases, CancellationToken.None);

        foreach (var result in new[] { cached, rebuilt })
        {
            Assert.Equal(built.Select(bundle => (bundle.Name, bundle.Url)), result.Select(bundle => (bundle.Name, bundle.Url)));
            Assert.Equal(built.Select(bundle => bundle.Variants?.Length), result.Select(bundle => bundle.Variants?.Length));
            // Cached and rebuilt bundles hold the very Channel objects passed to Build, not
            // copies.
            Assert.Same(Lineup[3], result[0].Variants![0]);
        }
        // The rebuild wrote a fresh cache over the four junk bytes.
        Assert.True(new FileInfo(file).Length > 4);

        // A sealed cache that names a channel outside the list is a miss as well, not an error.
        using (var payload = new MemoryStream())
        using (var writer = new BinaryWriter(payload))
        {
            writer.Write(1);
            // The cache file's name is a hex string; its decoded bytes are written into the
            // payload.
            writer.Write(Convert.FromHexString(Path.GetFileNameWithoutExtension(file)));
            writer.Write(1);
            // Lineup.Length + 5 is past the end of the nine channels.
            writer.Write(Lineup.Length + 5);
            writer.Write(0);
            writer.Flush();
            File.WriteAllBytes(file, ProtectedPayload.Protect(payload.ToArray(), true));
        }
        // The miss still gives a full build of the same size instead of an exception.
        Assert.Equal(built.Length, new ChannelBundleCache(dir.Path).Build(Lineup, aliases, CancellationToken.None).Length);
        // Another list gets its own cache file.
        new ChannelBundleCache(dir.Path).Build(Lineup[..3], aliases, CancellationToken.None);
        // The three-channel prefix gets a second file beside the first.
        Assert.Equal(2, Directory.GetFiles(dir.Path, "*.dat").Length);
    }

    [Fact]
    public void CategoryRowsFollowPinsCollapseStateAndPinnedChannels()
    {
        Channel[] channels = [C("A1", "News"), C("B1", "Sport"), C("B2", "Sport"), C("C1", "Kids"), C("B3", "Sport")];

        // With true, every category starts expanded except those in the set, here News. The pins
        // hold Sport twice and a null, which must not fail, and pin B3 inside Sport.
        var rows = ChannelCategories.Build(channels, true, new HashSet<string> { "News" }, CancellationToken.None,
            pinnedCategories: ["Sport", "Sport", null!], pinnedChannels: [new CategoryChannelPin("Sport", [channels[4].Url])]);

        // Pinned Sport leads with pinned B3 ahead of B1 and B2; Kids then News follow, and
        // collapsed News has no channel rows under it.
        Assert.Equal(["Sport", "B3", "B1", "B2", "Kids", "C1", "News"], rows.Select(row => row is ChannelCategory category ? category.Name : ((Channel)row).Name));
        var sport = (ChannelCategory)rows[0];
        Assert.Equal((3, true, true), (sport.Count, sport.IsExpanded, sport.IsPinned));
        Assert.False(((ChannelCategory)rows[^1]).IsExpanded);

        // With false the set names the expanded categories, so only "★ Kids" opens. The selector
        // renames each category, and the set uses the renamed form.
        var collapsed = ChannelCategories.Build(channels, false, new HashSet<string> { "★ Kids" }, CancellationToken.None, channel => "★ " + channel.Group);
        Assert.Equal(["★ Kids", "C1", "★ News", "★ Sport"], collapsed.Select(row => row is ChannelCategory category ? category.Name : ((Channel)row).Name));
        // Nulls and repeats drop out while first order is kept.
        Assert.Equal(["a", "b"], ChannelCategories.NormalizePins(["a", null!, "b", "a"]));
    }

    [Fact]
    public void CategoryNamesStoreOnlyRealRenames()
    {
        // The new name is stored trimmed.
        var names = CategoryNames.Set(null, "DE | Sport", "  Fußball  ");
        Assert.Equal("Fußball", CategoryNames.Find(names, "DE | Sport"));
        // Search text holds the provider name then the alias, so either finds the category.
        Assert.Equal("DE | Sport Fußball", CategoryNames.SearchText(names, "DE | Sport"));

        // Renaming back to the provider or display name removes the alias.
        Assert.Empty(CategoryNames.Set(names, "DE | Sport", "Sport"));
        Assert.Empty(CategoryNames.Set(names, "DE | Sport", null));
        // An alias of only whitespace counts as none.
        Assert.Null(CategoryNames.Find(new Dictionary<string, string> { ["x"] = " " }, "x"));
        // Line breaks and a length of 81 are refused.
        Assert.Throws<InvalidDataException>(() => CategoryNames.Set(names, "x", "two\nlines"));
        Assert.Throws<InvalidDataException>(() => CategoryNames.Validate(new string('x', 81)));
    }

    [Fact]
    public void FavoriteGroupsAssignReuseSpellingAndUngroup()
    {
        var a = C("A", "News");
        var b = C("B", "News");
        // The group name is stored trimmed.
        var groups = FavoriteGroups.Assign(null, [a.Url], " Abends ");

        // A name equal but for case reuses the stored spelling "Abends".
        var more = FavoriteGroups.Assign(groups, [b.Url], "ABENDS");

        Assert.Equal("Abends", more[b.Url]);
        Assert.Equal("★ Abends", FavoriteGroups.Name(a, more));
        // Assign leaves the map it was given unchanged and returns a new one.
        Assert.Single(groups);
        // null removes the group, and an unknown URL is passed over without error.
        var ungrouped = FavoriteGroups.Assign(more, [a.Url, "http://127.0.0.1:9/unknown"], null);
        // Ungrouped, the channel shows under its own group again.
        Assert.Equal("News", FavoriteGroups.Name(a, ungrouped));
        Assert.Throws<InvalidDataException>(() => FavoriteGroups.Assign(null, [a.Url], "   "));
        Assert.Throws<InvalidDataException>(() => FavoriteGroups.ValidateName(new string('x', 61)));
    }

    [Fact]
    public void SearchMatchesEveryWordAcrossNameGroupVariantsAndExtras()
    {
        var bundles = ChannelBundles.Build(Lineup, CancellationToken.None);
        var favorites = new HashSet<string> { bundles[1].Url };

        // Every word must match somewhere in the bundle; "4k" occurs only in the ZDF 4K variant
        // name.
        Assert.Equal(["ZDF"], ChannelSearch.Filter(bundles, "zdf 4k", null!, null!, CancellationToken.None).Select(c => c.Name));
        // Words match group names too, here the second ZDF HD's Backup group.
        Assert.Equal(["ZDF HD"], ChannelSearch.Filter(bundles, "backup", null!, null!, CancellationToken.None).Select(c => c.Name));
        // A blank query with a favourites set yields just the favourites.
        Assert.Equal(["Das Erste"], ChannelSearch.Filter(bundles, " ", null!, favorites, CancellationToken.None).Select(c => c.Name));
        // The group argument narrows the result even with no query.
        Assert.Equal(["Arte"], ChannelSearch.Filter(bundles, "", "FR | General", null!, CancellationToken.None).Select(c => c.Name));
        Assert.Equal(["Das Erste"], ChannelSearch.Filter(bundles, "krimi", null!, null!, CancellationToken.None,
            extraGroup: c => c.Name == "Das Erste" ? "Krimi" : "").Select(c => c.Name));
        // extraMatch gets the bundle and the query split into words; true counts as a match.
        Assert.Equal(["ZDF"], ChannelSearch.Filter(bundles, "heute journal", null!, null!, CancellationToken.None,
            extraMatch: (c, words) => c == bundles[0] && words.SequenceEqual(["heute", "journal"])).Select(c => c.Name));
    }

    [Fact]
    public void ProgrammeSearchFindsWhatIsAiringNowAndExpiresAtTheNextChange()
    {
        // ZDF's news ends and its Krimi starts at +10 minutes; Das Erste's Tatort runs from an
        // hour before to an hour after.
        var now = DateTimeOffset.UtcNow;
        // ZDF HD and ZDF merge into one ZDF bundle, which the zdf.de station lists by name.
        var bundles = ChannelBundles.Build([C("ZDF HD"), C("ZDF"), C("Das Erste")], CancellationToken.None);
        var epg = new EpgIndex(new EpgData(
            [new EpgStation("zdf.de", ["ZDF"], null!), new EpgStation("daserste.de", ["Das Erste"], null!)],
            [
                new EpgProgramme("zdf.de", now.AddMinutes(-30), now.AddMinutes(10), "heute journal", "Nachrichten"),
                new EpgProgramme("zdf.de", now.AddMinutes(10), now.AddMinutes(60), "Krimi", null!),
                new EpgProgramme("daserste.de", now.AddHours(-1), now.AddHours(1), "Tatort", "Krimi aus Münster"),
            ], 3, null));
        var index = new CurrentProgrammeSearchIndex(bundles, epg, new Dictionary<string, string>());

        var match = index.MatchAt(now);

        Assert.True(index.IsCurrent(now.AddMinutes(9)));
        // The index holds until the next programme change, ZDF's switch at +10, and is stale from
        // that instant.
        Assert.False(index.IsCurrent(now.AddMinutes(10)));
        // At now, "krimi" occurs only in Tatort's description, since ZDF's Krimi has not started.
        Assert.Equal(["Das Erste"], bundles.Where(channel => match(channel, ["krimi"])).Select(channel => channel.Name));
        Assert.Equal(["ZDF"], bundles.Where(channel => match(channel, ["heute", "nachrichten"])).Select(channel => channel.Name));
        // A channel with no station matches nothing, even with no words.
        Assert.False(match(C("Unknown"), []));
        var later = index.MatchAt(now.AddMinutes(15));
        // Fifteen minutes on, ZDF's Krimi is airing, so both match.
        Assert.Equal(["ZDF", "Das Erste"], bundles.Where(channel => later(channel, ["krimi"])).Select(channel => channel.Name));
        Assert.Equal(["ZDF", "Das Erste"], ChannelSearch.Filter(bundles, "krimi", null!, null!, CancellationToken.None, extraMatch: later).Select(c => c.Name));
    }
}

/// <summary>
/// Tests in one xUnit collection do not run in parallel; these change the process-wide country
/// aliases.
/// </summary>
[Collection("Global state")]
public class ChannelCountryTests
{
    private static Channel C(string name, string group) => new(name, group, "http://127.0.0.1:9/" + Uri.EscapeDataString(name));

    /// <summary>
    /// The code comes from a group prefix, an "XX:" or "[xx]" name prefix, with UK given as GB; the
    /// two AR groups differ, beIN giving ARAB and Egypt Sport giving EG.
    /// </summary>
    [Theory]
    [InlineData("ZDF", "DE | Vollprogramm", "DE")]
    [InlineData("FR: Canal+", "EU | Sport", "FR")]
    [InlineData("beIN Sports 1", "AR | beIN Sports", "ARAB")]
    [InlineData("Egypt Sport", "AR | Egypt Sport", "EG")]
    [InlineData("[de] RTL", "Misc", "DE")]
    [InlineData("UK: BBC One", "", "GB")]
    [InlineData("Unknown", "Misc", "")]
    public void ChannelsGetTheirCountryFromGroupOrName(string name, string group, string code)
    {
        Assert.Equal(code, ChannelCountries.GetCode(C(name, group)));
    }

    [Fact]
    public void DisplayNamesAndCommonCodesOfCategories()
    {
        Assert.Equal(("DE", "| ZDF"), ChannelCountries.Display("DE | ZDF"));
        Assert.Equal(("", "24/7 | Simpsons"), ChannelCountries.Display("24/7: Simpsons"));
        Assert.Equal(("DE", "RTL UHD (Events)"), (ChannelCountries.GetCode(C("RTL UHD", "DE | UHD")), ChannelCountries.Display("RTL UHD", "DE | UHD").Display));
        // A code comes back only when every channel shares it; mixed countries give an empty
        // string.
        Assert.Equal("DE", ChannelCountries.CommonCode([C("ZDF", "DE | A"), C("Arte", "DE | B")]));
        Assert.Equal("", ChannelCountries.CommonCode([C("ZDF", "DE | A"), C("Arte", "FR | B")]));
        Assert.Equal("| HD Sport", ChannelCountries.GroupDisplayName("HD | Sport", "DE"));
        Assert.Equal(("Germany", "Europe"), (ChannelCountries.Name("DE"), ChannelCountries.Name("EU")));
    }

    [Fact]
    public void AliasesMapOwnPrefixesToCountries()
    {
        // The finally block clears the aliases so later tests see none.
        try
        {
            var before = ChannelCountries.AliasVersion;
            ChannelCountries.SetAliases(ChannelCountries.ParseAliases("QQDACH = DE\n"));
            // A new alias may point at one already set.
            var aliases = ChannelCountries.ParseAliases("QQDACH=DE\nQQALPEN=QQDACH");
            ChannelCountries.SetAliases(aliases);

            // Keys are lowercased, and an alias of an alias resolves to its country.
            Assert.Equal("DE", aliases["qqalpen"]);
            // Each SetAliases raises AliasVersion by one.
            Assert.Equal(before + 2, ChannelCountries.AliasVersion);
            Assert.Equal("DE", ChannelCountries.GetCode(C("Sport 1", "QQALPEN | Sport")));
            // An alias with a digit and an unknown target are refused.
            Assert.Throws<InvalidDataException>(() => ChannelCountries.ParseAliases("QQ1=DE"));
            Assert.Throws<InvalidDataException>(() => ChannelCountries.ParseAliases("QQX=Atlantis"));
        }
        finally
        {
            ChannelCountries.SetAliases(null);
        }
        Assert.Equal("", ChannelCountries.GetCode(C("Sport 1", "QQALPEN | Sport")));
    }

    [Fact]
    public void CountrySelectionEncodesSortedAndParsesBack()
    {
        // Duplicates drop, codes sort, and they join with commas.
        var encoded = CountrySelection.Encode(["de", "at", "de"]);

        Assert.Equal("at,de", encoded);
        Assert.Equal(["at", "de"], CountrySelection.Codes(encoded).Order());
        // An empty selection encodes as null, and null decodes to nothing.
        Assert.Null(CountrySelection.Encode([]));
        Assert.Empty(CountrySelection.Codes(null));
    }
}
