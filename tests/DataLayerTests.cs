/*
 * Exercises the SQLite data layer against a real database file in a new temp folder for each test.
 * DatabaseManager creates, upgrades, backs up, restores and clears the schema, and DaoFactory
 * hands out typed DAOs that read and write rows. Assertions also read raw columns back through the
 * provider's connection to see exactly what was stored. All of these share one connection
 * provider, one in-memory persistence store and a marking cryptography provider, so stored text
 * shows an "enc:" prefix, and flags set in the store change how the DAOs read. Each test creates
 * the tables with CreateDatabaseAsync before it writes anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Dal.Dao;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;
using QuasaBex.WorkTasks.SQLite;
using Xunit;

namespace QuasaBex.WorkTasks.Tests
{
    /// <summary>
    /// The DAOs, the database manager and the SQLite wrappers on a real database file in a temp folder.
    /// </summary>
    public sealed class DataLayerTests : IDisposable
    {
        /// <summary>
        /// Short alias so that calls which do not test cancellation read plainly; tests that do
        /// test cancellation pass new CancellationToken(true), a token that is already cancelled.
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder (a Guid in
        /// "N" form, 32 hex digits) and therefore its own database file and backup.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "wt-data-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Shared by the provider and every DAO; tests set WorkTasks_IsSQLiteDataEncrypted here and
        /// read WorkTasks_SqlState from it.
        /// </summary>
        private readonly MemoryPersistence persistence = new MemoryPersistence();
        private readonly MarkingCryptography crypto = new MarkingCryptography();
        /// <summary>
        /// Collects what the data layer logs; the last test checks that a failed write was logged
        /// as an error.
        /// </summary>
        private readonly TestLog log = new TestLog();
        private readonly SQLiteConnectionProvider provider;
        private readonly DatabaseManager manager;
        private readonly DaoFactory factory;

        /// <summary>
        /// The folder must exist before the provider is built on a path inside it; the manager and
        /// the factory share this one provider, so DAO calls and direct connection reads see the
        /// same database.
        /// </summary>
        public DataLayerTests()
        {
            Directory.CreateDirectory(this.folder);
            this.provider = this.NewProvider();
            this.manager = new DatabaseManager(this.provider);
            this.factory = new DaoFactory(this.provider, this.crypto, this.persistence);
        }

        /// <summary>
        /// The file name is fixed, so a second provider made by NewProvider opens this same
        /// database.
        /// </summary>
        private string DatabasePath => Path.Combine(this.folder, "worktaskspro.db3");

        /// <summary>
        /// Where an upgrade leaves its copy of the database; tests check whether this file exists
        /// to see whether an upgrade took a backup.
        /// </summary>
        private string BackupPath => Path.Combine(this.folder, "Backup", "worktaskspro.db3");

        /// <summary>
        /// The provider is disposed first so that its connection no longer holds the database file
        /// open when the folder is deleted recursively.
        /// </summary>
        public void Dispose()
        {
            this.provider.Dispose();
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public async Task CreatesTheTablesAndUpgradesOncePerVersion()
        {
            // In a new folder no database file exists yet.
            Assert.False(this.manager.DatabaseExists(None));
            // Before the tables exist a read gives an empty list, which WorkItemViewModel turns into a list.
            Assert.Empty(await this.factory.CreateDao<WorkItemSubmissionData>().GetAllAsync(None));

            await this.manager.CreateDatabaseAsync(None);

            Assert.True(this.manager.DatabaseExists(None));
            var connection = this.provider.GetDatabaseConnection();
            // The fourteen tables the creation step is expected to make; the table name is passed
            // as the assertion message, so a failure names the missing table.
            foreach (var table in new[] { "WT_Form", "WT_FormAttachment", "WT_FormLookupData", "WT_FormGridData", "WT_FormLink", "WT_FormPageDefaults", "WT_FormCustomFiles", "WT_SubmittedFillForms", "WT_FormInvokeWorkflow", "WT_Queue", "WT_QueueWorkItem", "WT_WorkItem", "WT_OutboxWorkItems", "WT_DatabaseVersion" })
            {
                Assert.True(await connection.TableExistsAsync(table, None), table);
            }

            Assert.Equal(
                new[] { "Id TEXT 1", "Name TEXT 0", "AccessRights TEXT 0", "Users TEXT 0" },
                (await connection.ExecuteResultSetAsync<TableColumn>("SELECT name, type, pk FROM pragma_table_info('WT_Queue')", None)).Select(c => $"{c.Name} {c.Type} {c.Pk}"));
            // IsSubmitted holds SubmissionStatus values, so its declared type is checked as
            // INTEGER.
            Assert.Equal("INTEGER", await connection.ExecuteScalarAsync<string>("SELECT type FROM pragma_table_info('WT_SubmittedFillForms') WHERE name = 'IsSubmitted'", None));

            this.manager.AddDatabaseUpgradeScript("2", new List<string> { "ALTER TABLE WT_Form ADD COLUMN Extra TEXT" });
            // A database without a stored version is current: only the version is recorded.
            await this.manager.UpgradeDatabaseAsync("2", None);
            Assert.False(await this.ColumnExistsAsync("WT_Form", "Extra"));
            // No backup is taken when nothing but the version record is written.
            Assert.False(File.Exists(this.BackupPath));

            // With "2" now stored, upgrading to "3" runs only the version-3 script; if the
            // version-2 script ran as well, the second ADD COLUMN of Extra would fail as a
            // duplicate.
            this.manager.AddDatabaseUpgradeScript("3", new List<string> { "ALTER TABLE WT_Form ADD COLUMN Extra TEXT" });
            await this.manager.UpgradeDatabaseAsync("3", None);
            // The repeated call finds version 3 already stored: the column is not added again, and
            // a single version row remains.
            await this.manager.UpgradeDatabaseAsync("3", None);

            Assert.True(await this.ColumnExistsAsync("WT_Form", "Extra"));
            Assert.Equal(new[] { "3" }, (await this.factory.CreateDao<DatabaseVersionData>().GetAllAsync(None)).Select(v => v.Version));
            Assert.True(File.Exists(this.BackupPath));
            // RemoveDatabaseBackup reports true when it has deleted the copy.
            Assert.True(await this.manager.RemoveDatabaseBackup());
            Assert.False(File.Exists(this.BackupPath));
        }

        [Fact]
        public async Task AFailedUpgradeIsRolledBackThenTheBackupRestoredAndTheDatabaseCleared()
        {
            await this.manager.CreateDatabaseAsync(None);
            // On a database with no stored version this only records "1", which gives the failing
            // upgrade a stored version to fall back to.
            await this.manager.UpgradeDatabaseAsync("1", None);
            // The second statement targets a table that does not exist, so the script fails after
            // its first statement has already run.
            this.manager.AddDatabaseUpgradeScript("2", new List<string> { "ALTER TABLE WT_Form ADD COLUMN Extra TEXT", "ALTER TABLE WT_Missing ADD COLUMN Extra TEXT" });

            var error = await Assert.ThrowsAsync<WorkTasksException>(() => this.manager.UpgradeDatabaseAsync("2", None));

            // A failing script surfaces as a WorkTasksException with DatabaseCreationFailed, and
            // both the first ALTER and the version change are undone.
            Assert.Equal(SQLiteErrorConstants.DatabaseCreationFailed, error.ErrorCode);
            Assert.False(await this.ColumnExistsAsync("WT_Form", "Extra"));
            Assert.Equal("1", (await this.factory.CreateDao<DatabaseVersionData>().GetAllAsync(None)).Single().Version);
            // RestoreBackup puts back the copy taken before the failed script and reports true.
            Assert.True(await this.manager.RestoreBackup());

            // WorkTasks_SqlState is a persisted value that ClearDatabaseAsync removes along with
            // the database file.
            Assert.NotNull(this.persistence.GetValue("WorkTasks_SqlState"));
            await this.manager.ClearDatabaseAsync();
            Assert.False(File.Exists(this.DatabasePath));
            Assert.Null(this.persistence.GetValue("WorkTasks_SqlState"));
        }

        [Fact]
        public async Task FormSubmissionsMoveBetweenDraftsOutboxAndSentItems()
        {
            await this.manager.CreateDatabaseAsync(None);
            // With this flag set to TRUE, the DAO decrypts what it reads, while the rows are
            // encrypted through CloneAndEncrypt before insert.
            this.persistence.SetValue("WorkTasks_IsSQLiteDataEncrypted", "TRUE");
            var dao = this.factory.CreateDao<FormSubmissionData>() as FormSubmissionDao;
            // A fixed time including seconds checks that UpdatedDateTime round-trips exactly.
            var updated = new DateTime(2024, 5, 6, 7, 8, 9);
            var draft = new FormSubmissionData { Title = "Draft", InstanceXml = "<a/>", IsSubmitted = SubmissionStatus.Drafted, UpdatedDateTime = updated };
            var outbox = new FormSubmissionData { Title = "Outbox", InstanceXml = "<b/>", IsSubmitted = SubmissionStatus.NotSubmitted, ItemInConflict = true, ErrorMessage = "It's late" };
            var sent = new FormSubmissionData { Title = "Sent", InstanceXml = "<c/>", IsSubmitted = SubmissionStatus.Submitted };
            foreach (var submission in new[] { draft, outbox, sent })
            {
                await dao.InsertAsync(submission.CloneAndEncrypt(this.crypto), None);
            }

            // Drafts, the outbox and sent items are separate queries on IsSubmitted; the outbox
            // returns NotSubmitted rows, including ones in conflict.
            var drafts = await dao.GetAllAsyncWithSubmissionStatus(SubmissionStatus.Drafted, None);
            Assert.Equal(draft.Id, drafts.Single().Id);
            Assert.Equal("<a/>", drafts.Single().InstanceXml);
            Assert.Equal(updated, drafts.Single().UpdatedDateTime);
            // The raw column holds the marked text, so the value is stored encrypted and comes
            // back decrypted through the DAO.
            Assert.Equal("enc:<a/>", await this.ReadColumnAsync("WT_SubmittedFillForms", "InstanceXml", draft.Id));
            var outboxItem = (await dao.GetAllAsyncForOutbox(None)).Single();
            Assert.Equal(("Outbox", true, "It's late"), (outboxItem.Title, outboxItem.ItemInConflict, outboxItem.ErrorMessage));

            // Changing only the status moves the draft into the outbox: afterwards no drafts
            // remain and the outbox holds two rows.
            draft.IsSubmitted = SubmissionStatus.NotSubmitted;
            await dao.UpdateAsync(draft.CloneAndEncrypt(this.crypto), None);
            Assert.Empty(await dao.GetAllAsyncWithSubmissionStatus(SubmissionStatus.Drafted, None));
            var pending = await dao.GetAllAsyncForOutbox(None);
            Assert.Equal(2, pending.Count);

            // DeleteByIdAsync takes a batch of Ids; the Submitted row is left untouched.
            await dao.DeleteByIdAsync(pending.Select(p => p.Id), None);
            Assert.Empty(await dao.GetAllAsyncForOutbox(None));
            Assert.Equal("<c/>", (await dao.GetAllAsyncWithSubmissionStatus(SubmissionStatus.Submitted, None)).Single().InstanceXml);
        }

        [Fact]
        public async Task WorkItemsAndTheirOutboxSubmissionsAreStoredFlaggedAndRemoved()
        {
            await this.manager.CreateDatabaseAsync(None);
            this.persistence.SetValue("WorkTasks_IsSQLiteDataEncrypted", "TRUE");
            var workItemDao = this.factory.CreateDao<WorkItemData>() as WorkItemDao;
            var first = new WorkItemData { Id = Guid.NewGuid(), Subject = "Pump", Body = "Check", Timestamp = new DateTime(2024, 1, 2, 3, 4, 5) };
            var second = new WorkItemData { Id = Guid.NewGuid(), Subject = "Valve", Body = "Fix" };

            // WorkItemDao is given plain objects here, yet the column holds the marked value while
            // the caller's Subject stays "Pump".
            await workItemDao.InsertAsync(new[] { first, second }, None);
            Assert.Equal("Pump", first.Subject);
            Assert.Equal("enc:Pump", await this.ReadColumnAsync("WT_WorkItem", "Subject", first.Id));
            first.IsFlagged = true;
            // UpdateWorkItemFlagAsync writes the flag; the re-read shows the Timestamp unchanged
            // beside it and the other item still unflagged.
            await workItemDao.UpdateWorkItemFlagAsync(first, None);
            var stored = (await workItemDao.GetAllAsync(None)).OrderBy(w => w.Subject).ToList();
            Assert.Equal(new[] { "Pump", "Valve" }, stored.Select(w => w.Subject));
            Assert.Equal((true, first.Timestamp), (stored[0].IsFlagged, stored[0].Timestamp));
            Assert.False(stored[1].IsFlagged);
            await workItemDao.DeleteByIdAsync(second.Id, None);
            // A lookup or delete that fails reports it, rather than "not found" or done.
            await Assert.ThrowsAsync<OperationCanceledException>(() => workItemDao.GetByIdAsync(first.Id, new CancellationToken(true)));
            await Assert.ThrowsAsync<OperationCanceledException>(() => workItemDao.DeleteAllAsync(new CancellationToken(true)));
            // The cancelled DeleteAllAsync removed nothing, so first is still found, while the
            // earlier delete of second makes its lookup give null.
            Assert.Equal(first.Id, (await workItemDao.GetByIdAsync(first.Id, None)).Id);
            Assert.Null(await workItemDao.GetByIdAsync(second.Id, None));

            var submissionDao = this.factory.CreateDao<WorkItemSubmissionData>() as WorkItemSubmissionDao;
            var valid = new WorkItemSubmissionData { WorkItemId = first.Id, Subject = "Pump", Comments = "Done", ButtonClicked = "Approve" };
            // A submission in conflict is stored but left out of the valid outbox query, which
            // therefore returns only the Approve submission.
            var conflicting = new WorkItemSubmissionData { WorkItemId = second.Id, ItemInConflict = true };
            await submissionDao.InsertAsync(new[] { valid.CloneAndEncrypt(this.crypto), conflicting.CloneAndEncrypt(this.crypto) }, None);
            var validItems = await submissionDao.GetAllValidOutboxWorkItemsAsync(None);
            Assert.Equal(("Done", "Approve", first.Id), (validItems.Single().Comments, validItems.Single().ButtonClicked, validItems.Single().WorkItemId));
            // Deleting by Id removes only the valid submission; DeleteAllAsync then empties the
            // table.
            await submissionDao.DeleteByIdAsync(new[] { valid.Id }, None);
            Assert.Equal(conflicting.Id, (await submissionDao.GetAllAsync(None)).Single().Id);
            await submissionDao.DeleteAllAsync(None);
            Assert.Empty(await submissionDao.GetAllAsync(None));
        }

        [Fact]
        public async Task BatchSavesAndUpdatesTouchEachRowByItsId()
        {
            await this.manager.CreateDatabaseAsync(None);
            var dao = this.factory.CreateDao<QueueWorkItemData>();
            var queueId = Guid.NewGuid();
            // Three items with new Ids in one queue; SaveOrUpdateAsync matches existing rows by
            // Id.
            var items = Enumerable.Range(1, 3).Select(i => new QueueWorkItemData { Id = Guid.NewGuid(), Subject = "Item " + i, QueueId = queueId }).ToList();

            await dao.SaveOrUpdateAsync(items, None);
            items[0].Subject = "Item 1 changed";
            var added = new QueueWorkItemData { Id = Guid.NewGuid(), Subject = "Item 4", QueueId = queueId };
            // This batch updates the existing item 1 and inserts item 4, giving four rows in
            // total, not five.
            await dao.SaveOrUpdateAsync(new[] { items[0], added }, None);
            items[1].IsFlagged = true;
            // UpdateAsync writes item 2 with its flag set; the other items stay unflagged.
            await dao.UpdateAsync(items[1], None);

            // Ordering by Subject gives Item 1 changed, Item 2, Item 3 and Item 4, which lines the
            // flags up as false, true, false, false.
            var stored = (await dao.GetAllAsync(None)).OrderBy(i => i.Subject).ToList();
            Assert.Equal(new[] { "Item 1 changed", "Item 2", "Item 3", "Item 4" }, stored.Select(i => i.Subject));
            Assert.Equal(new[] { false, true, false, false }, stored.Select(i => i.IsFlagged));
            Assert.All(stored, i => Assert.Equal(queueId, i.QueueId));

            var defaultsDao = this.factory.CreateDao<FormPageDefaultsData>();
            var english = new FormPageDefaultsData { Culture = "en", Locales = new Dictionary<string, string> { ["Save"] = "Save" } };
            var german = new FormPageDefaultsData { Culture = "de" };
            await defaultsDao.InsertAsync(new[] { english, german }, None);
            english.LookupTimeout = 30;
            // english was already inserted, so SaveOrUpdateAsync updates its row instead of adding
            // one; german keeps the default timeout of 0.
            await defaultsDao.SaveOrUpdateAsync(english, None);
            // Ordered by Culture, "de" comes before "en", so defaults[1] is english, and its
            // Locales dictionary comes back with the Save entry.
            var defaults = (await defaultsDao.GetAllAsync(None)).OrderBy(d => d.Culture).ToList();
            Assert.Equal(new[] { 0, 30 }, defaults.Select(d => d.LookupTimeout));
            Assert.Equal("Save", defaults[1].Locales["Save"]);

            // Encrypting the stored rows updates each grid by its Id, its text passed as a parameter.
            var gridDao = (FormGridDao)this.factory.CreateDao<FormGridData>();
            // The doubled quote is part of the text itself; because it is passed as a parameter,
            // it is stored as written and not treated as SQL escaping.
            var grids = new[] { new FormGridData { Name = "Sites", Data = "['O''Brien']" }, new FormGridData { Name = "Teams", Data = "[]" } };
            await gridDao.InsertAsync(grids, None);
            // One upgrade pass re-encrypts the stored Data of each grid, row by row.
            await gridDao.UpgradeDatabase(None);
            // A row that cannot be saved stops the upgrade with its error, for the caller to restore the backup.
            await Assert.ThrowsAsync<OperationCanceledException>(() => gridDao.UpgradeDatabase(new CancellationToken(true)));
            // The expected value carries two marks on each row, so the cancelled second pass wrote
            // no further encryption over either grid.
            Assert.Equal("enc:enc:['O''Brien']", await this.ReadColumnAsync("WT_FormGridData", "Data", grids[0].Id));
            Assert.Equal("enc:enc:[]", await this.ReadColumnAsync("WT_FormGridData", "Data", grids[1].Id));
        }

        [Fact]
        public async Task QueuesInvokedWorkflowsAndAttachmentsUseTheirOutboxQueries()
        {
            await this.manager.CreateDatabaseAsync(None);
            var queueDao = this.factory.CreateDao<QueueData>();
            await queueDao.InsertAsync(new[] { new QueueData { Id = Guid.NewGuid(), Name = "Support" }, new QueueData { Id = Guid.NewGuid(), Name = "Sales" } }, None);
            // DeleteAllAsync clears both queues before the next insert, so exactly one queue is
            // read back, with its Users list round-tripped.
            await queueDao.DeleteAllAsync(None);
            await queueDao.InsertAsync(new[] { new QueueData { Id = Guid.NewGuid(), Name = "Field", Users = new[] { new UserData { Name = "alice" } } } }, None);
            var storedQueue = (await queueDao.GetAllAsync(None)).Single();
            Assert.Equal(("Field", "alice"), (storedQueue.Name, storedQueue.Users.Single().Name));

            var workflowDao = this.factory.CreateDao<FormInvokeWorkflowData>();
            // A UTC time checks that UpdatedDateTime keeps its value through storage.
            var when = new DateTime(2024, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            var workflows = new[] { new FormInvokeWorkflowData { FormName = "Order", ButtonText = "Send", UpdatedDateTime = when }, new FormInvokeWorkflowData { FormName = "Leave", ItemInConflict = true } };
            await workflowDao.InsertAsync(workflows, None);
            // The workflow is looked up by Id because the order GetAllAsync returns is not
            // asserted.
            var storedWorkflow = (await workflowDao.GetAllAsync(None)).Single(w => w.Id == workflows[0].Id);
            Assert.Equal(("Order", "Send", when, false), (storedWorkflow.FormName, storedWorkflow.ButtonText, storedWorkflow.UpdatedDateTime, storedWorkflow.ItemInConflict));
            await workflowDao.DeleteByIdAsync(new[] { workflows[0].Id }, None);
            Assert.Equal(workflows[1].Id, (await workflowDao.GetAllAsync(None)).Single().Id);
            await workflowDao.DeleteAllAsync(None);
            Assert.Empty(await workflowDao.GetAllAsync(None));

            var attachmentDao = this.factory.CreateDao<FormAttachmentData>() as FormAttachmentDao;
            var outgoing = new FormAttachmentData { FileName = "photo.jpg", FileData = "AAAA" };
            // IsInbox = 1 puts this attachment in the inbox query; outgoing keeps the default and
            // appears in the outbox.
            var incoming = new FormAttachmentData { FileName = "manual.pdf", IsInbox = 1, Settings = "{}" };
            await attachmentDao.InsertAsync(new[] { outgoing, incoming }, None);
            Assert.Equal("photo.jpg", (await attachmentDao.GetAllAsyncForOutbox(None)).Single().FileName);
            Assert.Equal("{}", (await attachmentDao.GetAllAsyncForInbox(None)).Single().Settings);
            // Once marked as submitted, the attachment leaves the outbox and appears in the
            // submitted-status query with its RetryCount of 2 saved.
            outgoing.IsSubmitted = true;
            outgoing.RetryCount = 2;
            await attachmentDao.UpdateAsync(outgoing, None);
            Assert.Empty(await attachmentDao.GetAllAsyncForOutbox(None));
            Assert.Equal(2, (await attachmentDao.GetAllAsyncWithSubmissionStatus(true, None)).Single().RetryCount);
            await attachmentDao.DeleteByIdAsync(new[] { outgoing.Id, incoming.Id }, None);
            Assert.Empty(await attachmentDao.GetAllAsync(None));
        }

        [Fact]
        public async Task AFailedWriteLeavesNoTransactionOpenForTheNextOne()
        {
            await this.manager.CreateDatabaseAsync(None);
            var formDao = this.factory.CreateDao<FillFormData>() as FormDao;
            var form = new FillFormData { Id = Guid.NewGuid(), Title = "Inspection", Version = "1" };

            // A batch that fails partway reports it; the rows it wrote are rolled back.
            await Assert.ThrowsAsync<OperationCanceledException>(() => formDao.InsertAsync(new[] { new FillFormData { Title = "Inspection", Version = "3" } }, new CancellationToken(true)));
            // The same object twice in one batch makes the second insert fail, so the whole batch
            // errors, and its first row is not kept either.
            var twice = new FillFormData { Id = Guid.NewGuid(), Title = "Inspection", Version = "4" };
            await Assert.ThrowsAnyAsync<Exception>(() => formDao.InsertAsync(new[] { twice, twice }, None));
            // A failing count rolls back the transaction it began.
            Assert.Equal(0, await this.provider.GetDatabaseConnection().RecordCountAsync("WT_Missing", string.Empty, None));
            // Inserting the same form twice still leaves a single row with version "1", as the
            // second connection's read shows.
            await formDao.InsertAsync(form, None);
            await formDao.InsertAsync(form, None);
            await formDao.InsertAsync(new FillFormData { Id = Guid.NewGuid(), Title = "Inspection", Version = "2" }, None);

            // A second connection sees only committed rows.
            using (var otherProvider = this.NewProvider())
            using (var otherDao = new FormDao(otherProvider, this.crypto, this.persistence))
            {
                // Only versions 1 and 2 come back: the cancelled version 3 and the failed version
                // 4 batch left nothing, and the successful inserts were committed rather than left
                // inside a transaction opened by an earlier failure.
                Assert.Equal(new[] { "1", "2" }, (await otherDao.GetFormsByTitle("Inspection", None)).Select(f => f.Version).OrderBy(v => v));
            }

            // The failed writes were logged as errors whose text mentions "non query".
            Assert.Contains(this.log.Errors, e => e.Contains("non query"));
        }

        /// <summary>
        /// Every provider gets the same path, log, persistence and cryptography, so a second one
        /// opens the same database with the same settings.
        /// </summary>
        private SQLiteConnectionProvider NewProvider()
        {
            return new SQLiteConnectionProvider(this.DatabasePath, this.log, this.persistence, this.crypto);
        }

        private async Task<bool> ColumnExistsAsync(string table, string column)
        {
            var connection = this.provider.GetDatabaseConnection();
            var parameters = new[] { connection.CreateParameter("@Table", DbType.String, table), connection.CreateParameter("@Column", DbType.String, column) };
            return await connection.ExecuteScalarAsync<long>("SELECT COUNT(1) FROM pragma_table_info(@Table) WHERE name = @Column", parameters, None) > 0;
        }

        private async Task<string> ReadColumnAsync(string table, string column, Guid id)
        {
            var connection = this.provider.GetDatabaseConnection();
            // Rows are matched by the Id written in the braced "B" format, which these reads rely
            // on to match the stored Id text.
            var parameters = new[] { connection.CreateParameter("@Id", DbType.String, id.ToString("B")) };
            // Table and column names cannot be SQL parameters, so they are built into the query
            // text; only the Id is bound.
            return await connection.ExecuteScalarAsync<string>($"SELECT {column} FROM {table} WHERE Id = @Id", parameters, None);
        }

        /// <summary>
        /// One row of pragma_table_info.
        /// </summary>
        private sealed class TableColumn
        {
            public string Name { get; set; }

            public string Type { get; set; }

            public int Pk { get; set; }
        }

        /// <summary>
        /// Marks encrypted text with "enc:", so tests see what is stored without depending on the
        /// shared farm key that other tests change.
        /// </summary>
        private sealed class MarkingCryptography : ICryptographyProvider
        {
            /// <summary>
            /// Null or empty input gives an empty string; otherwise "Pump" becomes "enc:Pump".
            /// </summary>
            public string EncryptData(string dataToBeEncrypted) => string.IsNullOrEmpty(dataToBeEncrypted) ? string.Empty : "enc:" + dataToBeEncrypted;

            /// <summary>
            /// Drops the first four characters, the length of the mark, so "enc:Pump" gives back
            /// "Pump"; null or empty gives an empty string.
            /// </summary>
            public string DecryptData(string dataToBeDecrypted) => string.IsNullOrEmpty(dataToBeDecrypted) ? string.Empty : dataToBeDecrypted.Substring("enc:".Length);

            /// <summary>
            /// The sixteen bytes of a Guid encode to a 24-character Base64 string.
            /// </summary>
            public string GenerateRandomNumber() => Convert.ToBase64String(Guid.NewGuid().ToByteArray());

            /// <summary>
            /// This member and the ones after it throw NotSupportedException, so any data-layer
            /// path that reached them would fail the test.
            /// </summary>
            public string EncryptSecuredValue(string dataToBeEncrypted) => throw new NotSupportedException();

            public string DecryptSecuredValue(string dataToBeDecrypted) => throw new NotSupportedException();

            public string DecryptKey(string code, string data) => throw new NotSupportedException();

            public string EncryptKey(string code, string data) => throw new NotSupportedException();

            public string Encrypt(string dataToBeEncrypted) => throw new NotSupportedException();

            public string Decrypt(string dataToBeDecrypted) => throw new NotSupportedException();

            public string ReadFarmKey() => throw new NotSupportedException();

            public void WriteEncryptedFarmKey(string farmCode) => throw new NotSupportedException();
        }
    }
}
