/*
 * Checks generated message classes from the Pebble, Identifier and MusicDb namespaces through
 * three operations: log text (ToString or StringMessageWriter.MessageToStringForLog), Clone and
 * Validate. Most tests build a message, pin its exact log text, change the original after Clone to
 * show that the clone's text stays as captured, validate the clone, then add an entry that lacks a
 * required field and check the path in the FormatException message. Trace builds one Pebble
 * context that two tests reuse. The last tests cover fields set by name, unknown enum names, null
 * strings and a missing nested message.
 */
using System;
using Eldelin.Msg.Identifier;
using Messaging;
using MusicDb;
using Xunit;
using Pebble = Eldelin.Msg.Pebble;

public class MessagesTests
{
    /// <summary>
    /// The text the expected logs splice in for every Sooid; no test here sets a Sooid's value, so
    /// each id prints this way.
    /// </summary>
    const string Zero = "00000000000000000000000000000000";

    /// <summary>
    /// Returns the message of the FormatException that Validate must throw; Assert.Throws fails the
    /// test if Validate returns normally or throws another exception type.
    /// </summary>
    static string Missing(IMessage m)
    {
        return Assert.Throws<FormatException>(() => m.Validate("")).Message;
    }

    /// <summary>
    /// Builds a context with one entry in each of its four lists and every required field set, so
    /// it validates and gives the fixed log text of the first test; each call returns a new
    /// instance, so one test's changes never reach another's copy.
    /// </summary>
    static Pebble.PebbleContext Trace()
    {
        var ctx = new Pebble.PebbleContext();
        ctx.Attributes.Add(new Pebble.Attribute { Name = "album", Value = "Kind of Blue" });
        ctx.Timers.Add(new Pebble.Timer { Name = "lookup", WallTime = 1.5, SyncWallTime = 0.25, CPUTime = 1, PageFaults = 2, BlockInputs = 3, BlockOutputs = 4 });
        ctx.HitCounters.Add(new Pebble.HitCounter { Name = "cache", Count = 7 });
        var logger = new Pebble.Logger { Name = "steps" };
        logger.Log.Add("a");
        logger.Log.Add("b");
        ctx.Loggers.Add(logger);
        return ctx;
    }

    [Fact]
    public void Pebble_trace_is_logged_cloned_and_validated()
    {
        PebbleMessages.Init();
        var ctx = Trace();
        string log = StringMessageWriter.MessageToStringForLog(ctx);
        // Log form: the full type name, then members as Name: value in declared order, strings
        // quoted, lists in brackets, nested messages in braces without a type name; 1.5 and 0.25
        // print as written and an integer-valued CPU time as 1.
        Assert.Equal("Eldelin.Msg.Pebble.PebbleContext {Attributes: [{Name: \"album\", Value: \"Kind of Blue\"}], "
            + "Timers: [{Name: \"lookup\", WallTime: 1.5, SyncWallTime: 0.25, CPUTime: 1, PageFaults: 2, BlockInputs: 3, BlockOutputs: 4}], "
            + "HitCounters: [{Name: \"cache\", Count: 7}], Loggers: [{Name: \"steps\", Log: [\"a\", \"b\"]}]}", log);
        // The clone must be deep: a third line added to the original's logger after cloning leaves
        // the clone's text equal to the text captured before.
        var clone = (Pebble.PebbleContext)ctx.Clone();
        ctx.Loggers[0].Log.Add("c");
        Assert.Equal(log, clone.ToString());
        clone.Validate("");
        // This counter has only a Name, so Count is unset; the path puts the list index first,
        // then the list and the field: [1]/HitCounters/Count.
        clone.HitCounters.Add(new Pebble.HitCounter { Name = "miss" });
        Assert.Equal("Non-nullable field [1]/HitCounters/Count is missing", Missing(clone));
    }

    [Fact]
    public void Identifier_request_and_result_are_logged_cloned_and_validated()
    {
        // Common.DateTime is filled by name through SetField; only Year is set, and the log shows
        // just {Year: 1959}, so unset members are left out.
        var date = new Eldelin.Msg.Common.DateTime();
        date.SetField("Year", 1959);
        var tags = new Tags { Album = "Kind of Blue", Title = "So What", IsMusic = true, ReleaseDate = date };
        tags.Toc.Add(150);
        tags.Toc.Add(20000);
        // The Guid is concatenated into the expected text below, so it prints in its default
        // string form.
        var request = new IdentifyAlbumRequest { RequestId = Guid.Empty, WithTrace = true };
        request.Files.Add(new FileInfo { FileId = new Sooid(), Tags = tags });
        string log = request.ToString();
        Assert.Equal("Eldelin.Msg.Identifier.IdentifyAlbumRequest {RequestId: " + Guid.Empty + ", Files: [{FileId: " + Zero
            + ", Tags: {Album: \"Kind of Blue\", Title: \"So What\", IsMusic: true, Toc: [150, 20000], ReleaseDate: {Year: 1959}}}], WithTrace: true}", log);
        // The Toc list is copied too: a value appended to the original's Toc after Clone does not
        // show in the clone's log.
        var requestClone = (IdentifyAlbumRequest)request.Clone();
        tags.Toc.Add(1);
        Assert.Equal(log, requestClone.ToString());
        requestClone.Validate("");
        // An empty Tags is added as the second file; the error names IsMusic at [1]/Files/Tags.
        requestClone.Files.Add(new FileInfo { FileId = new Sooid(), Tags = new Tags() });
        Assert.Equal("Non-nullable field [1]/Files/Tags/IsMusic is missing", Missing(requestClone));

        // The result embeds the Trace context; StartsWith stops at the first attribute because the
        // rest repeats the first test's Pebble text.
        var result = new IdentifyTocResult { Success = true, Pebble = Trace() };
        result.TrackTags.Add(new CdTags { CdSectorLength = 20000, CdTrackNumber = 1, CdTrackCount = 5, LengthMs = 545000, Length = 545, Title = "So What" });
        log = StringMessageWriter.MessageToStringForLog(result);
        Assert.StartsWith("Eldelin.Msg.Identifier.IdentifyTocResult {Success: true, TrackTags: [{CdSectorLength: 20000, CdTrackNumber: 1, "
            + "CdTrackCount: 5, LengthMs: 545000, Length: 545, Title: \"So What\"}], Pebble: {Attributes: [{Name: \"album\"", log);
        var resultClone = (IdentifyTocResult)result.Clone();
        // Retitling the original's track after Clone leaves the clone's text unchanged, so list
        // items are copied, not shared.
        result.TrackTags[0].Title = "Freddie Freeloader";
        Assert.Equal(log, resultClone.ToString());
        resultClone.Validate("");
        // LengthMs is given but Length is not, and the error names Length at [1]/TrackTags.
        resultClone.TrackTags.Add(new CdTags { CdSectorLength = 1, CdTrackNumber = 2, CdTrackCount = 5, LengthMs = 1 });
        Assert.Equal("Non-nullable field [1]/TrackTags/Length is missing", Missing(resultClone));
    }

    [Fact]
    public void Playlist_with_items_is_logged_cloned_and_validated()
    {
        // A fixed Guid whose text can be spliced into the expected log.
        var broker = new Guid("11111111-2222-3333-4444-555555555555");
        var playlist = new Playlist { PlaylistId = new Sooid(), Type = PlaylistType.Eldelin, Name = "Road trip", Timestamp = 1000 };
        // The two items set different members, TrackId or BrokerId with FileKey, and each logs
        // only the members it has.
        playlist.Items.Add(new PlaylistItem { PlaylistItemId = new Sooid(), TrackId = 5 });
        playlist.Items.Add(new PlaylistItem { PlaylistItemId = new Sooid(), BrokerId = broker, FileKey = 9 });
        playlist.SyncData = new PlaylistSyncData { BrokerId = broker, PlaylistId = new Sooid(), Timestamp = 2000 };
        string log = StringMessageWriter.MessageToStringForLog(playlist);
        // Type is an enum and prints as its quoted name.
        Assert.Equal("MusicDb.Playlist {PlaylistId: " + Zero + ", Type: \"Eldelin\", Name: \"Road trip\", Timestamp: 1000, Items: [{PlaylistItemId: "
            + Zero + ", TrackId: 5}, {PlaylistItemId: " + Zero + ", BrokerId: " + broker + ", FileKey: 9}], SyncData: {BrokerId: " + broker
            + ", PlaylistId: " + Zero + ", Timestamp: 2000}}", log);
        var clone = (Playlist)playlist.Clone();
        playlist.Items[0].TrackId = 6;
        // Both a list item and the nested SyncData of the original change after Clone; the clone's
        // text must stay as captured.
        playlist.SyncData.Timestamp = 3000;
        Assert.Equal(log, clone.ToString());
        clone.Validate("");
        // The third item has a TrackId but no PlaylistItemId, so the path starts with [2].
        clone.Items.Add(new PlaylistItem { TrackId = 7 });
        Assert.Equal("Non-nullable field [2]/Items/PlaylistItemId is missing", Missing(clone));
        // A missing top-level field has no index: the path is just /Name.
        Assert.Equal("Non-nullable field /Name is missing", Missing(new Playlist { PlaylistId = new Sooid(), Type = PlaylistType.Eldelin, Timestamp = 1 }));
    }

    [Fact]
    public void TagItem_is_logged_cloned_and_validated()
    {
        var tag = new TagItem { Type = TagItemType.Album, Timestamp = 1234, ItemId = new Sooid(), Genre = "Jazz" };
        string log = StringMessageWriter.MessageToStringForLog(tag);
        Assert.Equal("MusicDb.TagItem {Type: \"Album\", Timestamp: 1234, ItemId: " + Zero + ", Genre: \"Jazz\"}", log);
        var clone = (TagItem)tag.Clone();
        // Changing a string of the original after Clone leaves the clone's Genre as Jazz.
        tag.Genre = "Blues";
        Assert.Equal(log, clone.ToString());
        clone.Validate("");
        // A TagItem with only Type set reports its missing Timestamp at /Timestamp.
        Assert.Equal("Non-nullable field /Timestamp is missing", Missing(new TagItem { Type = TagItemType.Album }));
    }

    [Fact]
    public void Unknown_enum_names_and_fields_are_kept_through_log_and_clone()
    {
        var result = new IdentifyAlbumResult();
        // A name that IdentifyStatus lacks: the typed property reads Messaging_Unknown, yet the
        // name itself is kept and printed.
        result.SetField("IdentifyStatus", "TemporaryFailure");
        result.SetField("Rating", 5L);
        result.SetField("Source", "cd");
        // A second SetField on Source appends rather than replaces, giving ["cd", "file"];
        // MakeObjectField makes a nested object that takes fields of its own.
        result.SetField("Source", "file");
        result.MakeObjectField("Extra").SetField("Ok", true);
        Assert.Equal(IdentifyStatus.Messaging_Unknown, result.IdentifyStatus);
        // Validate accepts the message with the unknown enum name and the fields set by name.
        result.Validate("");
        string log = result.ToString();
        // Tracks and Metadata print as empty lists although never set; the unknown status name
        // prints after them, among the fields set by name.
        Assert.Equal("Eldelin.Msg.Identifier.IdentifyAlbumResult {Tracks: [], Metadata: [], "
            + "IdentifyStatus: \"TemporaryFailure\", Rating: 5, Source: [\"cd\", \"file\"], Extra: {Ok: true}}", log);
        var clone = (IdentifyAlbumResult)result.Clone();
        // Appending to Source on the original after Clone leaves the clone's two-item list, so
        // fields set by name are copied as well.
        result.SetField("Source", "net");
        Assert.Equal(log, clone.ToString());

        var known = new IdentifyAlbumResult();
        known.SetField("IdentifyStatus", "Identified");
        Assert.Equal(IdentifyStatus.Identified, known.IdentifyStatus);
        // With a known name IdentifyStatus prints in its declared place, before Tracks, unlike the
        // unknown name above.
        Assert.Equal("Eldelin.Msg.Identifier.IdentifyAlbumResult {IdentifyStatus: \"Identified\", Tracks: [], Metadata: []}", known.ToString());
    }

    [Fact]
    public void Writers_accept_null_strings_and_objects()
    {
        // Unset strings of a new message print as null, not as empty quotes.
        Assert.Equal("Eldelin.Msg.Pebble.Attribute {Name: null, Value: null}", new Pebble.Attribute().ToString());
        var playlist = new Playlist { Timestamp = 1 };
        // Only the tail is checked, since PlaylistId and Type print first; an empty Items prints
        // [].
        Assert.Contains(", Name: null, Timestamp: 1, Items: []}", playlist.ToString());
    }

    [Fact]
    public void FileInfo_without_tags_is_logged_and_cloned()
    {
        // Tags is never assigned, so the clone keeps it null, logs Tags: null, and Validate
        // reports /Tags as missing.
        var file = new FileInfo { FileId = new Sooid() };
        var clone = (FileInfo)file.Clone();
        Assert.Null(clone.Tags);
        Assert.Equal("Eldelin.Msg.Identifier.FileInfo {FileId: " + Zero + ", Tags: null}", clone.ToString());
        Assert.Equal("Non-nullable field /Tags is missing", Missing(clone));
    }
}
