/*
 * Exercises the agent memory service end to end against a fresh SQLite file per test. Writes go
 * through MemoryService.Writer, and reads go through RecallAll, RecallTraced and BuildInjection.
 * Every lifecycle step is checked against the ordered event names that MemoryLedger.History
 * returns for an entry. Consolidation follows the static MemoryConsolidationSettings.Mode, which
 * several tests switch, so the constructor resets it. Some tests reach under the service with
 * MemoryDb.Execute to backdate rows, insert oversized ones or edit a row outside the ledger, then
 * check that the service notices.
 */
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Agent.Compaction;
using Xunit;

namespace AcademicPaperAssistant.Tests;

/// <summary>
/// Memory: the stores, recall, consolidation, the per-turn memory block and the dashboard's service calls.
/// MemoryDb is process-wide, so every test here runs in this one class, each on its own database file.
/// </summary>
public class MemoryTests
{
    /// <summary>
    /// Session id that every write and recall in this class acts for, unless a test names another
    /// session on purpose.
    /// </summary>
    private const string Sid = "session-1";
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own service and its own database
    /// file.
    /// </summary>
    private readonly MemoryService _mem;

    public MemoryTests()
    {
        // The embedding worker writes by id into whichever file MemoryDb points at: let the previous
        // test's jobs finish before the path moves, or they land in (or fail on) this test's file.
        Assert.True(MemoryEmbeddingIndex.WaitForIdleAsync().GetAwaiter().GetResult());
        // A fresh temporary directory per test keeps one test's rows out of another test's ListAll
        // results and ledger history.
        var dir = Directory.CreateTempSubdirectory("ap-memory-").FullName;
        _mem = new MemoryService(Path.Combine(dir, "agent_memory.db"));
        // The mode is static and some tests switch it to DryRun or Off, so every test starts from
        // Auto whatever ran before.
        MemoryConsolidationSettings.Mode = ConsolidationMode.Auto;
    }

    /// <summary>
    /// Event names of an entry's ledger history, in the order History returns them, so a test can
    /// compare a whole lifecycle sequence.
    /// </summary>
    private static List<string> Events(long id) => MemoryLedger.History(id).Select(e => e.Event).ToList();

    /// <summary>
    /// Fails unless exactly one live entry has exactly this key. The match is case-sensitive, which
    /// lets the consolidation tests tell apart keys that differ only in case, and archived entries
    /// are excluded because ListAll leaves them out.
    /// </summary>
    private MemoryEntry Only(string key) => Assert.Single(_mem.ListAll(), e => e.Key == key);

    /// <summary>
    /// Session-scoped writes go through Write rather than Fact so that SessionId and Scope can be
    /// set.
    /// </summary>
    private bool SaveSession(string key, string content) => _mem.Writer.Write(new MemoryWriteRequest
    {
        Kind = MemoryKind.Semantic, Scope = MemoryScope.Session, SessionId = Sid, Key = key, Content = content
    });

    /// <summary>Recalls until the background embedding worker has indexed the entry (it runs off the write path).</summary>
    private async Task<(List<MemoryEntry> Found, MemoryRecallTrace Trace)> RecallTracedOnceIndexedAsync(string query, long id)
    {
        // Polls at most 201 times, 50 ms apart, roughly ten seconds. The last result is returned
        // even without the id, so the caller's assertions fail with the trace in hand instead of
        // the loop running forever.
        for (int i = 0; ; i++)
        {
            var result = _mem.RecallTraced(Sid, query);
            if (result.Trace.Vector.Any(c => c.Id == id) || i == 200) return result;
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task SavedFact_IsRecalledByAWordItHolds_AndByAParaphraseThroughTheVectorLeg()
    {
        Assert.True(_mem.Writer.Fact("citation-style", "The committee wants numbered citations inside square brackets."));
        // A distractor fact on an unrelated subject, which must stay out of the paraphrase
        // results.
        _mem.Writer.Fact("weekly-meeting", "Supervisor meetings happen every Thursday afternoon in room 204.");
        var id = Only("citation-style").Id;

        // Plain keyword recall: "brackets" occurs literally in the stored content.
        Assert.Contains(_mem.RecallAll(Sid, "brackets"), e => e.Id == id);

        // No word of the query occurs in the fact (LIKE and FTS both miss), so only the embedding brings it back.
        var (found, trace) = await RecallTracedOnceIndexedAsync("committees wanting numberings citational squared bracketing", id);
        Assert.Empty(trace.Keyword);
        Assert.Contains(trace.Vector, c => c.Id == id);
        // The embedding match must rank first, ahead of anything else the vector leg returns.
        Assert.Equal(id, found.First().Id);
        Assert.DoesNotContain(found, e => e.Key == "weekly-meeting");
    }

    [Fact]
    public void SavingTheSameContentTwice_KeepsOneEntry_AndLedgersTheDedup()
    {
        // A factory gives a fresh, equal request on each call. No Key or Tags are given, so the
        // writer derives a key from Type and a tag from the content.
        var req = () => new MemoryWriteRequest { Kind = MemoryKind.Semantic, Scope = MemoryScope.Global, Type = "preference",
            Content = "用户偏好使用 GB/T 7714 顺序编码制的参考文献格式", Importance = 6 };
        Assert.Equal(MemoryWriter.MemoryWriteOutcome.Created, _mem.Writer.WriteWithOutcome(req()));
        Assert.Equal(MemoryWriter.MemoryWriteOutcome.Duplicate, _mem.Writer.WriteWithOutcome(req()));

        var entry = Assert.Single(_mem.ListAll());
        Assert.StartsWith("prefer-", entry.Key);
        Assert.Contains("citation", entry.Tags);
        // The duplicate write is recorded on the existing entry: an access count of one and a
        // "deduped" event after "created".
        Assert.Equal(1, entry.AccessCount);
        Assert.Equal(new[] { "created", "deduped" }, Events(entry.Id));
    }

    [Fact]
    public void PhoneNumbersAndKeys_AreMaskedBeforeTheyAreStored()
    {
        // Both the mobile-style number and the value after api_key= must be replaced by asterisks
        // in the stored content.
        _mem.Writer.Fact("contact", "导师电话 13812345678，接口 api_key=abcd1234efgh5678 不要外传");

        var stored = Only("contact").Content;
        Assert.DoesNotContain("13812345678", stored);
        Assert.DoesNotContain("abcd1234efgh5678", stored);
        Assert.Contains("***", stored);
        // Search over stored text cannot find the raw number, so masking happens before the row is
        // written, not only on display.
        Assert.Empty(_mem.SearchAll("13812345678"));
    }

    [Fact]
    public void ArchiveThenRestore_TakesTheEntryOutOfRecallAndBack()
    {
        _mem.Writer.Fact("journal-target", "Target journal is the IEEE Transactions on Learning Technologies.");
        var id = Only("journal-target").Id;

        // Archiving hides the entry from ListAll and recall, while ListArchived still lists it.
        _mem.ArchiveById(id);
        Assert.Empty(_mem.ListAll());
        Assert.Contains(_mem.ListArchived(), e => e.Id == id);
        Assert.DoesNotContain(_mem.RecallAll(Sid, "journal"), e => e.Id == id);

        var restored = _mem.RestoreById(id);
        Assert.True(restored.Restored);
        // Restoring an entry that is already live reports Restored false and adds no ledger event,
        // as the three-event history below confirms.
        Assert.False(_mem.RestoreById(id).Restored);
        Assert.Contains(_mem.RecallAll(Sid, "journal"), e => e.Id == id);
        Assert.Equal(new[] { "created", "archived", "restored" }, Events(id));
    }

    [Fact]
    public void Consolidation_DryRunOnlyProposesTheMerge_AutoAppliesIt()
    {
        // Two entries under one key (written with different case) where one holds the other.
        _mem.Writer.Fact("Thesis-Length", "The thesis must stay under eighty pages", importance: 7);
        // This key differs from the one above only in case. The writer keeps the two as separate
        // rows, while the consolidator pairs them as one key.
        _mem.Writer.Fact("thesis-length", "The thesis must stay under eighty pages, appendices excluded.", importance: 5);
        var shortId = Only("Thesis-Length").Id;
        var longId = Only("thesis-length").Id;

        MemoryConsolidationSettings.Mode = ConsolidationMode.DryRun;
        // DryRun merges nothing and Run returns the count of applied merges. The pair is stored as
        // a candidate, with a "suggest_merge" event on the loser.
        Assert.Equal(0, _mem.Consolidator.Run());
        Assert.Equal(2, _mem.ListAll().Count);
        var candidate = Assert.Single(_mem.ListConsolidationCandidates());
        // The shorter entry loses even though its importance is higher, because the longer text
        // holds it in full.
        Assert.Equal((shortId, longId), (candidate.LoserId, candidate.WinnerId));
        Assert.Contains("suggest_merge", Events(shortId));

        MemoryConsolidationSettings.Mode = ConsolidationMode.Auto;
        Assert.Equal(1, _mem.Consolidator.Run());
        // The loser row is kept, archived and linked to the winner through SupersededBy, rather
        // than deleted.
        var loser = _mem.GetById(shortId)!;
        Assert.True(loser.IsArchived);
        Assert.Equal(longId, loser.SupersededBy);
        Assert.Equal(longId, Assert.Single(_mem.ListAll()).Id);
        Assert.Contains("merged", Events(shortId));
        // The proposal is void once one side has left.
        Assert.Empty(_mem.ListConsolidationCandidates());
    }

    [Fact]
    public void Consolidation_OffChangesNothing_AndAContradictionWaitsForReviewOutsideTheMemoryBlock()
    {
        // The same sentence under case-variant keys, differing only in the date, so neither text
        // contains the other.
        _mem.Writer.Fact("defense-date", "The thesis defense is held in lecture hall B of the main library building on June 10.");
        _mem.Writer.Fact("Defense-Date", "The thesis defense is held in lecture hall B of the main library building on June 12.");

        MemoryConsolidationSettings.Mode = ConsolidationMode.Off;
        // With consolidation Off, Run leaves no review behind.
        _mem.Consolidator.Run();
        Assert.Empty(_mem.ListReviews());

        MemoryConsolidationSettings.Mode = ConsolidationMode.Auto;
        // Auto applies no merge here but files one review for the conflicting pair and keeps both
        // entries live.
        Assert.Equal(0, _mem.Consolidator.Run());
        var review = Assert.Single(_mem.ListReviews());
        Assert.Equal(2, _mem.ListAll().Count);
        // While the review is open, neither side reaches the memory block, even for a query that
        // names the month.
        Assert.DoesNotContain("June", _mem.BuildInjection(Sid, "when is the defense in June").Text);

        // Resolving as a merge that keeps MemoryA archives MemoryB. A second resolution of the
        // same review returns false.
        Assert.True(_mem.ResolveReview(review.Id, "merge", review.MemoryA));
        Assert.False(_mem.ResolveReview(review.Id, "keep"));
        Assert.True(_mem.GetById(review.MemoryB)!.IsArchived);
        // Once the conflict is settled, the surviving date is injected again.
        Assert.Contains("June", _mem.BuildInjection(Sid, "when is the defense in June").Text);
    }

    [Fact]
    public void MemoryBlock_HoldsTheRelevantEntry_InItsOrder_AndStaysWithinItsCap()
    {
        // A Soul entry goes into the block's core-settings section, which the check below expects
        // to come before the related-memories section.
        _mem.Writer.Soul("soul-rigor", "我希望论文表述严谨，每个结论都有数据或文献支撑。");
        _mem.Writer.Fact("lab-server", "The lab GPU server is reachable only through the campus VPN.");
        // Forty filler facts of about 150 characters each also mention the campus VPN, so they
        // compete for the block's space.
        for (int i = 0; i < 40; i++)
            _mem.Writer.Fact($"vpn-note-{i}", $"VPN note {i}: " + new string((char)('a' + i % 26), 120) + " campus VPN detail.");

        var block = _mem.BuildInjection(Sid, "how do I reach the GPU server over VPN");
        Assert.Contains("reachable only through the campus VPN", block.Text);
        Assert.True(block.Text.IndexOf("## 核心设定", StringComparison.Ordinal) < block.Text.IndexOf("## 相关记忆", StringComparison.Ordinal));
        // A topical query gets the larger 2200-character cap, and the block's character count
        // stays within whichever cap applies.
        Assert.Equal(2200, block.CharLimit);
        Assert.True(block.CharCount <= block.CharLimit);

        // A one-word continuation gets the smaller 900 cap. It carries no topical VPN entries but
        // still carries the Soul entry.
        var generic = _mem.BuildInjection(Sid, "继续");
        Assert.Equal(900, generic.CharLimit);
        Assert.DoesNotContain("VPN", generic.Text);
        Assert.Contains("严谨", generic.Text);
    }

    [Fact]
    public void MemoryBlock_DropsWhatExceedsTheCap_AndSaysSo()
    {
        // Thirty entries of about 290 characters each come to nearly 8700 characters, far more
        // than the block holds, so some must be dropped.
        for (int i = 0; i < 30; i++)
            _mem.Writer.Fact($"method-{i}", $"Method step {i} for the survey analysis: " + new string('x', 250));

        var block = _mem.BuildInjection(Sid, "survey analysis method step");
        Assert.True(block.DroppedCount > 0);
        Assert.True(block.CharCount <= block.CharLimit);
        // The block text states how many entries were left out, using the same number as
        // DroppedCount.
        Assert.Contains($"另有 {block.DroppedCount} 条未注入", block.Text);
    }

    [Fact]
    public void DashboardEdits_UpdateMoveAndDelete_AreEachInTheLedger()
    {
        _mem.Writer.Fact("font-rule", "Body text uses SimSun at twelve points with 1.5 line spacing.");
        var entry = Only("font-rule");

        // An edit through the dashboard recomputes ContentHash and stores the new importance.
        _mem.UpdateById(entry.Id, "Body text uses SimSun at 10.5 points with 1.5 line spacing.", 8);
        var updated = _mem.GetById(entry.Id)!;
        Assert.Equal(8, updated.Importance);
        Assert.NotEqual(entry.ContentHash, updated.ContentHash);

        // Moving to project scope with an empty project name is refused with an error message, and
        // success returns a check-mark message.
        Assert.StartsWith("错误", _mem.MoveScope(entry.Id, "project", "", null));
        Assert.StartsWith("✅", _mem.MoveScope(entry.Id, "project", "Thesis", null));
        Assert.Equal(MemoryScope.Project, _mem.GetById(entry.Id)!.Scope);
        // Once project-scoped, the entry is recalled only when the recall names its project.
        Assert.Empty(_mem.RecallAll(Sid, "SimSun", project: "Other"));
        Assert.NotEmpty(_mem.RecallAll(Sid, "SimSun", project: "Thesis"));

        _mem.DeleteById(entry.Id);
        Assert.Null(_mem.GetById(entry.Id));
        Assert.Equal(new[] { "created", "updated", "scope_moved", "deleted" }, Events(entry.Id));
        // The ledger history outlives the row, but replay reports the entry as not found because
        // the row is gone.
        Assert.False(_mem.ReplayMemory(entry.Id).Found);
    }

    [Fact]
    public void Replay_FlagsAnEditThatBypassedTheLedger()
    {
        _mem.Writer.Fact("deadline", "The first draft is due to the supervisor by the end of March.");
        var id = Only("deadline").Id;
        // Right after a ledgered write, replaying the history reproduces the stored content hash.
        Assert.True(_mem.ReplayMemory(id).HashMatches);

        // Raw SQL changes the hash and the archive flag without a ledger event, so the row no
        // longer matches what replay rebuilds.
        MemoryDb.Execute("UPDATE memories SET content_hash='0000', is_archived=1 WHERE id=@id",
            cmd => cmd.Parameters.AddWithValue("@id", id));
        var replay = _mem.ReplayMemory(id);
        Assert.False(replay.HashMatches);
        Assert.True(replay.RowDrift);
    }

    [Fact]
    public void SessionMemoryRecalledRepeatedly_IsProposedForPromotion_AndAdoptingMovesItToTheProject()
    {
        Assert.True(SaveSession("data-source", "Survey data comes from the 2023 provincial education census."));
        // Each recall under project Thesis counts toward promotion, and reaching
        // MemoryPromotionStore.Threshold yields one candidate.
        for (int i = 0; i < MemoryPromotionStore.Threshold; i++)
            _mem.RecallAll(Sid, "census", project: "Thesis");

        var candidate = Assert.Single(_mem.ListPromotionCandidates());
        // The suggested target is the project the recalls were made under.
        Assert.Equal(("project", "Thesis"), (candidate.SuggestedScope, candidate.Project));
        Assert.True(_mem.AdoptPromotion(candidate.Id));
        // A candidate can be adopted only once; the second call returns false.
        Assert.False(_mem.AdoptPromotion(candidate.Id));

        var moved = Only("data-source");
        // Promotion clears the session id, so the entry now follows the project rather than the
        // session that saved it.
        Assert.Equal((MemoryScope.Project, "Thesis", ""), (moved.Scope, moved.Project, moved.SessionId));
        Assert.Equal(1, _mem.GetPromotionStats().Adopted);
        Assert.Contains("promoted", Events(moved.Id));
    }

    [Fact]
    public void RecallFilters_ScopeTagsAndSession_KeepOtherMemoriesOut()
    {
        SaveSession("s-note", "Interview transcripts are stored on the encrypted lab drive.");
        // Same words, but saved in another session, so recall for Sid must leave this entry out.
        _mem.Writer.Write(new MemoryWriteRequest { Kind = MemoryKind.Semantic, Scope = MemoryScope.Session, SessionId = "other",
            Key = "o-note", Content = "Interview recordings are stored on the encrypted lab drive too." });
        _mem.Writer.Fact("g-note", "Interview consent forms follow the university ethics template.", tags: "method");

        var keys = _mem.RecallAll(Sid, "interview").Select(e => e.Key).ToList();
        Assert.Contains("s-note", keys);
        Assert.Contains("g-note", keys);
        Assert.DoesNotContain("o-note", keys);

        // The scope filter and the tag filter each narrow recall to the global, method-tagged
        // entry.
        Assert.Equal(new[] { "g-note" }, _mem.RecallAll(Sid, "interview", scope: MemoryScope.Global).Select(e => e.Key));
        Assert.Equal(new[] { "g-note" }, _mem.RecallAll(Sid, "interview", filterTags: new[] { "method" }).Select(e => e.Key));
    }

    [Fact]
    public void RecallAll_CanReachBackIntoRetiredMemories_AfterTheLiveOnes()
    {
        _mem.Writer.Fact("old-venue", "The conference venue was first planned for Hangzhou.");
        var id = Only("old-venue").Id;
        _mem.ArchiveById(id);

        Assert.Empty(_mem.RecallAll(Sid, "Hangzhou"));
        // includeArchived lets recall return the archived entry, flagged as archived.
        var retired = Assert.Single(_mem.RecallAll(Sid, "Hangzhou", includeArchived: true));
        Assert.True(retired.IsArchived);
        // includeSuperseded alone does not bring back an entry that was archived without being
        // superseded.
        Assert.Empty(_mem.RecallAll(Sid, "Hangzhou", includeSuperseded: true));
    }

    [Fact]
    public void Maintenance_TagBackfillFillsUntaggedEpisodes_AndArchivePurgeRemovesOnlyOldRetiredEntries()
    {
        // The project event is saved as an episode keyed "project-TopicSelected" with no tags,
        // which is what the backfill counts as missing.
        _mem.Episodic.RecordProjectEvent("Thesis", "TopicSelected", "选题已确定：导师同意研究在线学习的投入度");
        var plan = _mem.PreviewTagBackfill();
        Assert.Equal(1, plan.Missing);
        // Apply tags that one episode, here with "advisor" derived from its content, logs
        // "tagged", and leaves nothing missing afterwards.
        Assert.Equal(1, _mem.ApplyTagBackfill());
        var episode = Only("project-TopicSelected");
        Assert.Contains("advisor", episode.Tags);
        Assert.Contains("tagged", Events(episode.Id));
        Assert.Equal(0, _mem.PreviewTagBackfill().Missing);

        _mem.Writer.Fact("stale-a", "An outdated note about the old survey questionnaire layout.");
        _mem.Writer.Fact("stale-b", "A recently archived note about the pilot interview schedule.");
        var a = Only("stale-a").Id;
        var b = Only("stale-b").Id;
        _mem.ArchiveById(a);
        _mem.ArchiveById(b);
        // Backdating only stale-a's updated_at puts it 200 days back, beyond the 180-day window,
        // while stale-b stays recent.
        MemoryDb.Execute("UPDATE memories SET updated_at=@old WHERE id=@id", cmd =>
        {
            cmd.Parameters.AddWithValue("@old", DateTime.UtcNow.AddDays(-200).ToString("o"));
            cmd.Parameters.AddWithValue("@id", a);
        });

        Assert.Equal(1, _mem.PreviewArchivedPurge(180).Count);
        // An archived-only export ending 180 days ago selects the same single entry that the purge
        // preview counts.
        Assert.Equal("stale-a", Assert.Single(_mem.BuildExport(new MemoryExportFilter { ArchivedOnly = true, DateTo = DateTime.UtcNow.AddDays(-180) }).Entries).Key);
        Assert.Equal(1, _mem.PurgeArchived(180));
        Assert.Null(_mem.GetById(a));
        Assert.NotNull(_mem.GetById(b));
        // The purged row is gone, but its ledger keeps a final "purged" event.
        Assert.Equal("purged", Events(a).Last());
    }

    [Fact]
    public void CapacityReport_ForecastsTheLeastValuableEntriesOfAnOverfullBucket()
    {
        // Rows are inserted directly so that their dates and pinned flag can be set. All three are
        // global facts and land in one bucket.
        MemoryDb.Execute("""
            INSERT INTO memories (kind, scope, type, key, content, importance, created_at, updated_at, is_pinned)
            VALUES (0, 'global', 'fact', 'big-1', @c, 2, @old, @old, 0),
                   (0, 'global', 'fact', 'big-2', @c, 9, @now, @now, 0),
                   (0, 'global', 'fact', 'big-3', @c, 1, @now, @now, 1)
            """, cmd =>
        {
            cmd.Parameters.AddWithValue("@c", new string('z', 3000));
            cmd.Parameters.AddWithValue("@old", DateTime.UtcNow.AddDays(-300).ToString("o"));
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
        });

        var report = _mem.GetCapacityReport(90);
        var bucket = Assert.Single(report.Buckets);
        // Three contents of 3000 characters sum to 9000, and the expected excess is what lies
        // above 8000.
        Assert.Equal(9000 - 8000, bucket.OverBy);
        // Only big-1 is forecast. big-3 is pinned and big-2 is recent with importance 9, while
        // big-1 has importance 2 and is 300 days old, past the 90 passed in. Dropping big-1 alone
        // brings the total to 6000.
        Assert.Equal("big-1", Assert.Single(bucket.Items).Key);
        Assert.Equal(1, report.ForecastCount);
    }

    [Fact]
    public void CompactionRollback_MarksTheRecordOnce()
    {
        // The ledger is used directly, and on the fresh database its list holds only this record.
        CompactionLedger.Record(new CompactionResult { Applied = true, SessionId = Sid, Trigger = "auto", Summary = "earlier turns", TokensBefore = 9000, TokensAfter = 2000 });
        var record = Assert.Single(CompactionLedger.List(null, 10));

        Assert.True(CompactionLedger.Rollback(record.Id));
        // A second rollback of the same record returns false, and the status remains
        // "rolled_back".
        Assert.False(CompactionLedger.Rollback(record.Id));
        Assert.Equal("rolled_back", Assert.Single(CompactionLedger.List(null, 10)).Status);
    }

    [Fact]
    public void DamagedDatabase_IsSetAsideAndRebuilt()
    {
        var dir = Directory.CreateTempSubdirectory("ap-memory-bad-").FullName;
        var path = Path.Combine(dir, "agent_memory.db");
        // Plain text sits where a SQLite file should be, so opening the database fails.
        File.WriteAllText(path, "this is not a sqlite database at all, just text that fills the header");
        var mem = new MemoryService(path);

        // As on the dashboard: an operation fails on the damaged file first, then recovery runs.
        Assert.ThrowsAny<Exception>(() => mem.Writer.Fact("before-recovery", "This save meets the damaged file."));
        // TryRecover moves the damaged file aside and leaves nothing at the path.
        Assert.True(MemoryService.TryRecover(path));
        Assert.False(File.Exists(path));
        // The next write succeeds on a newly created database at the same path.
        Assert.True(mem.Writer.Fact("after-recovery", "Memory works again after the damaged file was set aside."));
        // The damaged file ends up in a single "corrupt-*" folder under memory_backups beside the
        // database.
        Assert.Single(Directory.GetDirectories(Path.Combine(dir, "memory_backups"), "corrupt-*"));
    }
}
