using System;
using System.IO;
using StoreOrganizer.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StoreOrganizer.Tests
{
    /// <summary>
    /// The example's store and host, as the program joins them, plus notes seeded before the load.
    /// </summary>
    static class Support
    {
        internal const string Save = "StoreFile3.es3";
        internal const string Shelf1 = "1/1 · 2.00, 0.00, 3.00 · 0.0°", Shelf2 = "1/1 · 2.00, 0.00, 8.00 · 0.0°", Shelf3 = "2/2 · 6.00, 0.00, 3.00 · 90.0°";

        internal static StoreFile Store() => StoreBuilder.Read(Path.Combine(AppContext.BaseDirectory, "store.json"));

        internal static string Work() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "storeorganizer-tests", Guid.NewGuid().ToString("N"))).FullName;

        internal static string NotesFolder(string work) => Path.Combine(work, "config", "StoreOrganizer");

        internal static StoreNotes Notes(string work, string save = Save) => new NotesFile(NotesFolder(work), save).Load();

        /// <summary>
        /// The plug-in loaded in the store, during play.
        /// </summary>
        internal static Host Start(StoreFile store = null, string work = null) => new Host(store ?? Store(), work ?? Work());

        /// <summary>
        /// The panel opened from the game menu.
        /// </summary>
        internal static Host Open(StoreFile store = null, string work = null)
        {
            var host = Start(store, work);
            host.Run("menu", "click StoreOrganizer");
            return host;
        }

        /// <summary>
        /// A work folder whose save already has notes: the aisles Alimentos (Mercearia, priority 5,
        /// colour 1) and Bebidas geladas (Bebidas), the first shelf "Grãos" in the first and the
        /// second "Bebidas" in the second, with Suco de uva chosen for its first slot.
        /// </summary>
        internal static string Seeded(Action<StoreNotes> change = null)
        {
            var work = Work();
            var notes = new StoreNotes();
            notes.Sectors.Add(new Sector { Name = "Alimentos", Priority = 5, Color = 1, Categories = { 0 } });
            notes.Sectors.Add(new Sector { Name = "Bebidas geladas", Categories = { 1 } });
            notes.Fixtures.Add(new FixtureNote { Locator = Shelf1, Name = "Grãos", Sector = "Alimentos" });
            notes.Fixtures.Add(new FixtureNote { Locator = Shelf2, Name = "Bebidas", Sector = "Bebidas geladas", SlotPreferences = { new SlotPreference { Slot = 0, ProductId = 3 } } });
            change?.Invoke(notes);
            new NotesFile(NotesFolder(work), Save).Save(notes);
            return work;
        }

        /// <summary>
        /// Plays the commands; each must be taken by a control on screen.
        /// </summary>
        internal static void Run(this Host host, params string[] commands)
        {
            foreach (var command in commands)
            {
                var output = host.Do(command);
                Assert.True(output.Length == 0, command + ": " + output);
            }
        }

        internal static string Screen(this Host host) => host.Do("show");
    }
}
