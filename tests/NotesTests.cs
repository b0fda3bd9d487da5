/*
 * Tests the note storage, links, save identity, shortcut parsing, off-display stock and map
 * ordering directly, mostly without the host. The exception is one test that drives the host to
 * reach the draft fallback. Files live in a fresh folder from Support.Work, so tests do not see
 * each other's files.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace StoreOrganizer.Tests
{
    /// <summary>
    /// Notes on disk, drafts and local layouts, links, save identity, shortcut text, off-display
    /// stock and the map's ordering rules.
    /// </summary>
    public class NotesTests
    {
        /// <summary>
        /// Builds notes that hold only named aisles, enough for the storage tests to tell saves
        /// apart by name.
        /// </summary>
        static StoreNotes Aisles(params string[] names)
        {
            var notes = new StoreNotes();
            foreach (var name in names) notes.Sectors.Add(new Sector { Name = name });
            return notes;
        }

        [Fact]
        public void NotesFileKeepsABackupAndFallsBackToItWhenTheMainFileIsUnreadable()
        {
            var folder = Path.Combine(Support.Work(), "notes");
            var file = new NotesFile(folder, "StoreFile3.es3");
            // A folder with no file loads as empty notes rather than failing.
            Assert.Empty(file.Load().Sectors);
            file.Save(Aisles("A"));
            // This second save has names that differ only by case, and Load still returns "A"
            // afterwards.
            file.Save(Aisles("B", "b"));
            Assert.Equal("A", file.Load().Sectors.Single().Name);
            // The save name is matched regardless of case, so "STOREFILE3.ES3" reaches the same
            // file.
            Assert.Equal("A", new NotesFile(folder, "STOREFILE3.ES3").Load().Sectors.Single().Name);
            var path = Directory.GetFiles(folder, "*.xml").Single();
            File.WriteAllText(path, "<broken");
            // With the main file broken, Load falls back to the ".bak" copy.
            Assert.Equal("A", file.Load().Sectors.Single().Name);
            File.Delete(path + ".bak");
            // Once the backup is gone too, a broken main file makes Load throw instead of
            // returning empty notes.
            Assert.ThrowsAny<InvalidOperationException>(() => file.Load());
        }

        [Fact]
        public void DraftsAreFoundOnceNewestFirstEvenFromABackupAlone()
        {
            var folder = Path.Combine(Support.Work(), "notes");
            var older = NotesFile.NewDraft(folder);
            older.Save(Aisles("A"));
            var newer = NotesFile.NewDraft(folder);
            newer.Save(Aisles("B"));
            newer.Save(Aisles("C"));
            // Removing the newer draft's main file leaves only its backup, which holds "B", the
            // save before "C".
            File.Delete(Path.Combine(folder, newer.DraftId + ".xml"));
            File.SetLastWriteTimeUtc(Path.Combine(folder, older.DraftId + ".xml"), DateTime.UtcNow.AddHours(-1));
            // A stray draft-like file and a leftover ".tmp" file are added and must not be
            // reported as extra drafts.
            File.WriteAllText(Path.Combine(folder, "rascunho-other.xml"), "");
            File.WriteAllText(Path.Combine(folder, older.DraftId + ".xml." + Guid.NewGuid().ToString("N") + ".tmp"), "");
            var drafts = NotesFile.FindDrafts(folder).ToArray();
            Assert.Equal(new[] { newer.DraftId, older.DraftId }, drafts.Select(draft => draft.DraftId));
            Assert.Equal("B", drafts[0].Load().Sectors.Single().Name);
        }

        [Fact]
        public void UnreadableLayoutGoesToADraftAndDraftsAndLocalLayoutsAreSavedAndOpened()
        {
            var work = Support.Work();
            var folder = Support.NotesFolder(work);
            new NotesFile(folder, Support.Save).Save(Aisles("A"));
            // Saving twice leaves both a main file and a backup, so corrupting every file makes
            // both unreadable.
            new NotesFile(folder, Support.Save).Save(Aisles("A"));
            foreach (var path in Directory.GetFiles(folder)) File.WriteAllText(path, "<broken");
            var host = Support.Open(work: work);
            host.Run("click Corredores");
            Assert.Contains("label Não foi possível abrir o cadastro do save. As novas edições vão para um rascunho local.", host.Screen());
            Assert.Contains("label As edições são salvas automaticamente como rascunho.", host.Screen());
            // The draft is saved under the local name "loja", and reading back "local/loja" shows
            // the aisle was kept.
            host.Run("save -", "click StoreOrganizer", "type corredor Rascunho", "click Criar corredor", "wait 1", "type cadastroLocal loja", "click Salvar ou abrir cadastro local");
            Assert.Contains("label Cadastro local em uso · loja", host.Screen());
            Assert.Equal("Rascunho", Support.Notes(work, "local/loja").Sectors.Single().Name);
            host.Run("save StoreFile4", "save -", "click StoreOrganizer", "type corredor Outro", "click Criar corredor", "type cadastroLocal loja", "click Salvar ou abrir cadastro local");
            // An existing local name is refused so that the current draft is not overwritten.
            Assert.Contains("label Esse cadastro já existe. Use outro nome para manter o rascunho atual.", host.Screen());
            host.Run("click Recuperar rascunhos", "click Abrir rascunho · Rascunho · 0 expositores*");
            Assert.Contains("label Rascunho aberto. Confira os vínculos na aba Estantes.", host.Screen());
            Assert.Contains("toggle [ ] Rascunho", host.Screen());
            host.Run("save StoreFile4", "save -", "click StoreOrganizer", "type cadastroLocal loja", "click Salvar ou abrir cadastro local");
            Assert.Contains("toggle [ ] Rascunho", host.Screen());
        }

        [Fact]
        public void LinksRestoreOnlyUnambiguousActiveNotesAndConfirmArchivesTheRest()
        {
            FixtureNote Note(string locator, bool archived = false) => new FixtureNote { Locator = locator, Archived = archived };
            var b = Note("B"); var first = Note("C"); var second = Note("C");
            var notes = new[] { Note("A"), b, first, second, Note("D", true), Note(" ") };
            // Only "B" restores. "A" matches two live fixtures, "C" has two notes, "D" is
            // archived, and the blank locator never links.
            Assert.Equal(new[] { "B" }, FixtureLinks.Restorable(notes, new[] { "A", "A", "B", "C", "D", " " }).Keys);
            // Confirming one of two notes on the same locator archives the other, which makes that
            // link unambiguous.
            FixtureLinks.Confirm(notes, second, "C");
            Assert.Equal((true, false), (first.Archived, second.Archived));
            Assert.Same(second, FixtureLinks.Restorable(notes, new[] { "C" })["C"]);
            // Confirming to a new locator rewrites it, so the note no longer restores at "B".
            FixtureLinks.Confirm(notes, b, "E");
            Assert.Equal("E", b.Locator);
            Assert.Empty(FixtureLinks.Restorable(notes, new[] { "B" }));
        }

        [Fact]
        public void SaveIdentityIsAStoreFileNameBareOrDirectlyInTheSaveFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "saves");
            // Surrounding spaces are trimmed and the case is kept.
            Assert.Equal("storefile3.es3", NoteIdentity.SaveSlot(" storefile3 ", folder));
            Assert.Equal("StoreFile12.es3", NoteIdentity.SaveSlot(Path.Combine(folder, "StoreFile12.es3"), folder + Path.DirectorySeparatorChar));
            // A file in a subfolder, a relative path, a name not of the StoreFile form, and blank
            // text all yield null.
            Assert.Null(NoteIdentity.SaveSlot(Path.Combine(folder, "old", "StoreFile3.es3"), folder));
            Assert.Null(NoteIdentity.SaveSlot(Path.Combine("saves", "StoreFile3.es3"), folder));
            Assert.Null(NoteIdentity.SaveSlot("Store3.es3", folder));
            Assert.Null(NoteIdentity.SaveSlot(" ", folder));
        }

        [Fact]
        public void ShortcutTextTakesAMainKeyAndDistinctModifiers()
        {
            // Key names are read regardless of case, so "f5" gives KeyCode.F5.
            Assert.True(ShortcutText.TryParse("f5 + LeftControl", out var shortcut));
            Assert.Equal(KeyCode.F5, shortcut.MainKey);
            Assert.Equal(new[] { KeyCode.LeftControl }, shortcut.Modifiers);
            // Empty text, a digit, a repeated key, "None", the "Ctrl" alias and a trailing "+" all
            // fail. Each failure leaves MainKey as None.
            foreach (var text in new[] { "", "5", "L+L", "None", "Ctrl", "L+" })
            {
                Assert.False(ShortcutText.TryParse(text, out shortcut), text);
                Assert.Equal(KeyCode.None, shortcut.MainKey);
            }
        }

        [Fact]
        public void OffDisplayStockIsDepotStockOfProductsWithNoUnitsOnSale()
        {
            // Arrays hold (product, count) pairs. Product 1 has 5 units on sale and is dropped.
            // Product 2 shows 0 on sale and keeps 4 in the depot. Product 3 adds 2 + 1 = 3.
            // Product -1, product 4 with zero units, and the unpaired 9 are skipped.
            var found = UnexposedStock.Find(new[] { new[] { 1, 5, 2, 0 } }, new[] { new[] { 1, 3, 2, 4, 3, 2 }, new[] { 3, 1, -1, 5, 4, 0, 9 } });
            Assert.Equal(new[] { (2, 4L), (3, 3L) }, found.OrderBy(pair => pair.Key).Select(pair => (pair.Key, pair.Value)));
        }

        [Fact]
        public void MapCategoriesAndLevelsFollowTheirOrder()
        {
            // A non-empty first list wins: negatives are dropped, duplicates removed and the rest
            // sorted, so {4, -1, 1, 4} gives {1, 4}.
            Assert.Equal(new[] { 1, 4 }, StoreMapOrder.AssignedCategories(new[] { 4, -1, 1, 4 }, new[] { 7 }));
            // An empty first list falls back to the second, so {7, 2, -3} gives {2, 7}.
            Assert.Equal(new[] { 2, 7 }, StoreMapOrder.AssignedCategories(new int[0], new[] { 7, 2, -3 }));
            Assert.Empty(StoreMapOrder.AssignedCategories(null, null));
            var levels = StoreMapOrder.Levels(new[] {
                new ShelfPosition { Index = 0, Height = .6f, Horizontal = 0 }, new ShelfPosition { Index = 1, Height = 1.204f, Horizontal = .5f },
                new ShelfPosition { Index = 2, Height = 1.196f, Horizontal = -.5f }, new ShelfPosition { Index = 3, Height = 1.2f, Horizontal = .5f } });
            // Heights 1.196 to 1.204 fall into one level, listed first and ordered by Horizontal.
            // The tie at 0.5 keeps index order (1 before 3), and the 0.6 position forms its own
            // level.
            Assert.Equal(new[] { "2 1 3", "0" }, levels.Select(level => string.Join(" ", level.Select(position => position.Index))));
        }
    }
}
