/*
 * Drives the plug-in end to end through a scripted host, one test per job. Each test prepares a
 * working folder, starts or opens the host and sends text commands through Run. It then checks the
 * rendered screen text, the host's "state" dump, or the notes read back from disk. Screen()
 * returns the visible widgets as newline-separated lines such as "label …", "button …" and "toggle
 * [ ] …". Most assertions match exact multi-line substrings, so any change in wording, widget
 * order or spacing fails them.
 */
using System.IO;
using System.Linq;
using StarterAssets;
using StoreOrganizer.Example;
using UnityEngine;
using Xunit;

namespace StoreOrganizer.Tests
{
    /// <summary>
    /// One test a job of shared/JOBS.md, driven as the host example drives the plug-in.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Job01_LoadOpenWithButtonOrShortcutAndStartNewSessions()
        {
            var work = Support.Work();
            Directory.CreateDirectory(Path.Combine(work, "config"));
            // The shortcut is written to the config file before Start, because the rest of the
            // test opens and closes the window only by pressing L.
            File.WriteAllText(Path.Combine(work, "config", "com.storeorganizer.supermarkettogether.cfg"), "[Interface]\nAtalho = L\n");
            var host = Support.Start(work: work);
            Assert.True(EmployeeFence.Available());
            // An empty screen right after start shows that the window starts closed.
            Assert.Equal("", host.Screen());
            host.Run("key L");
            Assert.Contains("window StoreOrganizer", host.Screen());
            // Opening the window frees the cursor and blocks player input; closing it again
            // restores the locked cursor and input, as checked below.
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.False(FirstPersonController.Instance.allowPlayerInput);
            host.Run("key L");
            Assert.Equal("", host.Screen());
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.True(FirstPersonController.Instance.allowPlayerInput);
            // After the menu opens and the save changes to StoreFile4, the only widget left is the
            // StoreOrganizer button at a fixed screen position.
            host.Run("menu", "click StoreOrganizer", "save StoreFile4");
            Assert.Equal("button (1414, 12) StoreOrganizer", host.Screen());
            host.Run("click StoreOrganizer");
            // Reopening from the button shows the header for the newly loaded save, so a new
            // session follows the save change.
            Assert.Contains("label Save local · StoreFile4.es3", host.Screen());
        }

        [Fact]
        public void Job02_OverviewCountsAndInventoryIssues()
        {
            var store = Support.Store();
            // Giving the product at index 5 the ID 9 breaks the catalogue, which is reported as
            // "índice 5 (ID 9)".
            store.Products[5].Id = 9;
            // Net ID 101 is added a second time, and 105 has a single slot; the expected issues
            // report 101 as a duplicate whose fixtures are ignored and fixture 5 as unavailable or
            // with invalid slots.
            store.Fixtures = store.Fixtures.Concat(new[] {
                new FixtureEntry { NetId = 101, Class = 1, Position = new[] { 4f, 0, 4 }, Slots = new[] { 0, 1 } },
                new FixtureEntry { NetId = 105, Class = 1, Position = new[] { 4f, 0, 6 }, Slots = new[] { 0 } } }).ToArray();
            var screen = Support.Open(store).Screen();
            // The header and the issue list are each matched as one block, so their lines must
            // appear in exactly this order.
            Assert.Contains("label Save local · StoreFile3.es3\nlabel 2 expositores · 6 produtos desbloqueados · 0 corredores", screen);
            Assert.Contains("label Catálogo inconsistente no índice 5 (ID 9).\nlabel Expositor 5 indisponível ou com slots inválidos.\nlabel ID de rede duplicado 101. Expositores ignorados.", screen);
        }

        [Fact]
        public void Job03_AislesAreCreatedRenamedDeletedTunedAndLinked()
        {
            var work = Support.Work();
            var host = Support.Open(work: work);
            // The second create uses "alimentos" and is refused, so aisle names clash regardless
            // of case.
            host.Run("click Corredores", "type corredor Alimentos", "click Criar corredor", "type corredor alimentos", "click Criar corredor");
            Assert.Contains("label Digite um nome de corredor novo.", host.Screen());
            // Bebidas is renamed and Provisório is created then deleted. Alimentos gets priority
            // 5, colour 2 and the Mercearia category. Shelves 01 and 02 are linked to it. Clicking
            // 01 again deselects it, so only 02 is ungrouped.
            host.Run("type corredor Bebidas", "click Criar corredor", "type corredor Bebidas geladas", "click Renomear com o texto acima",
                "type corredor Provisório", "click Criar corredor", "click Excluir corredor",
                "click Alimentos", "slide Prioridade 5", "slide Cor 2", "click Mercearia",
                "click Estantes", "click 01 · Prateleira (tipo 1)", "click 02 · Prateleira (tipo 1)", "click Corredores", "click Vincular selecionados",
                "click Estantes", "click 01 · Prateleira (tipo 1)", "click Corredores", "click Desagrupar selecionados", "click Salvar cadastro");
            var notes = Support.Notes(work);
            Assert.Equal(new[] { "Alimentos", "Bebidas geladas" }, notes.Sectors.Select(sector => sector.Name));
            // Mercearia is stored as category 0.
            Assert.Equal((5, 2, 0), (notes.Sectors[0].Priority, notes.Sectors[0].Color, notes.Sectors[0].Categories.Single()));
            // An ungrouped fixture keeps its note with an empty sector name, not a missing note.
            Assert.Equal(new[] { (Support.Shelf1, "Alimentos"), (Support.Shelf2, "") }, notes.Fixtures.Select(note => (note.Locator, note.Sector)));
        }

        [Fact]
        public void Job04_NotesAreAutosavedAfterAPauseAndSavedAtOnceByTheButton()
        {
            var work = Support.Work();
            var host = Support.Open(work: work);
            host.Run("click Corredores", "type corredor Alimentos", "click Criar corredor");
            // Notes are not written on the click itself; the one-second wait below lets the
            // autosave run.
            Assert.Empty(Support.Notes(work).Sectors);
            host.Run("wait 1");
            Assert.Equal("Alimentos", Support.Notes(work).Sectors.Single().Name);
            // The save button writes at once, with no wait needed for the second aisle to appear
            // on disk.
            host.Run("type corredor Bebidas", "click Criar corredor", "click Salvar cadastro");
            Assert.Equal(2, Support.Notes(work).Sectors.Count);
            Assert.Contains("label Cadastro salvo.", host.Screen());
        }

        [Fact]
        public void Job05_FixturesAreFilteredSelectedByAimingDetailedAndLocated()
        {
            var work = Support.Work();
            var host = Support.Open(work: work);
            host.Run("click Estantes", "type pesquisa freezer");
            // The filter leaves only the freezer. The whole panel is matched, including the focus
            // marker on the search field.
            Assert.Contains("label Pesquisar\nfield pesquisa = \"freezer\" (focus)\nbutton Categoria · Todos\nbutton Equipamento · Todos\nbutton Corredor · Todos\ntoggle [ ] 03 · Freezer (tipo 2)\nbutton Localizar", host.Screen());
            // "play" hides the window so the aim can be taken, and the menu reopens it. The aimed
            // fixture is then registered as Grãos through the field keyed by its net ID. Slot 4 is
            // locked and product #1 is chosen for position 1.
            host.Run("type pesquisa", "click Selecionar pela mira", "play", "wait 0.3", "menu", "click StoreOrganizer", "click Selecionar expositor mirado",
                "click Cadastrar expositor", "type nome101 Grãos", "click Mercearia", "click Fixar slot 4", "click Escolher produto 1", "click #1 · Feijão · Boa Safra", "click Salvar cadastro");
            var note = Support.Notes(work).Fixtures.Single();
            // The interface counts from 1 and the notes from 0: "Fixar slot 4" is stored as 3 and
            // "Escolher produto 1" as slot 0.
            Assert.Equal(("Grãos", Support.Shelf1, 3, 0, 1), (note.Name, note.Locator, note.LockedSlots.Single(), note.SlotPreferences.Single().Slot, note.SlotPreferences.Single().ProductId));
            host.Run("click Localizar 1", "play");
            // The regex ignores the box's screen position and checks only the index, the name and
            // the colour.
            Assert.Matches(@"^box \(\d+, \d+\) #01  Grãos #FFEB04$", host.Screen());
        }

        [Fact]
        public void Job06_NotesRelinkOnLoadByReviewAndByHand()
        {
            var work = Support.Seeded(notes => {
                // Moving the first note to a spot no fixture occupies leaves Grãos unlinked, and
                // two notes on Shelf3 make that locator ambiguous.
                notes.Fixtures[0].Locator = "1/1 · 9.00, 0.00, 9.00 · 0.0°";
                notes.Fixtures.Add(new FixtureNote { Locator = Support.Shelf3, Name = "Gelados" });
                notes.Fixtures.Add(new FixtureNote { Locator = Support.Shelf3, Name = "Sorvetes" });
            });
            var host = Support.Open(work: work);
            host.Run("click Estantes");
            var screen = host.Screen();
            // Unlinked fixtures fall back to their default "index · type" names, while Bebidas
            // still restores by its locator.
            Assert.Contains("toggle [ ] 01 · Prateleira (tipo 1)", screen);
            Assert.Contains("toggle [ ] 02 · Bebidas", screen);
            Assert.Contains("toggle [ ] Grãos · 1/1 · 9.00, 0.00, 9.00 · 0.0°\nbutton Remover cadastro\ntoggle [ ] Gelados · " + Support.Shelf3 + "\nbutton Remover cadastro\ntoggle [ ] Sorvetes", screen);
            // Removing the third note (Sorvetes) leaves Gelados as the only note on Shelf3, so the
            // position review can propose it.
            host.Run("click Remover cadastro 3", "click Revisar vínculos por posição");
            Assert.Contains("label Gelados → 03 · Freezer (tipo 2) · " + Support.Shelf3, host.Screen());
            // Grãos is then linked by hand to fixture 01, which is checked on screen and in the
            // saved locators.
            host.Run("click Confirmar os vínculos exibidos", "click Grãos*", "click Detalhes 1", "click Vincular manualmente*", "click Salvar cadastro");
            Assert.Contains("toggle [ ] 01 · Grãos", host.Screen());
            Assert.Equal(new[] { ("Grãos", Support.Shelf1), ("Bebidas", Support.Shelf2), ("Gelados", Support.Shelf3) },
                Support.Notes(work).Fixtures.Select(note => (note.Name, note.Locator)));
        }

        [Fact]
        public void Job07_ProductsListUnitsOnDisplayPricesFiltersAndSearch()
        {
            var host = Support.Open();
            host.Run("click Produtos");
            var screen = host.Screen();
            // The expected price uses the same N2 format as the screen, so the text follows the
            // current culture's number format.
            Assert.Contains($"label #4 · Água · Fonte Clara / Bebidas · Tipo 1 · 6 em exposição · Preço {2.5f:N2}", screen);
            // A product with no units on any fixture shows "sem exposição" instead of a count.
            Assert.Contains($"label #5 · Refrigerante · Bolha / Bebidas · Tipo 1 · sem exposição · Preço {5.9f:N2}", screen);
            Assert.DoesNotContain("Detergente", screen);
            host.Run("type pesquisa serra");
            // Exactly one product line survives the "serra" search.
            Assert.Single(host.Screen().Split('\n'), line => line.StartsWith("label #"));
            host.Run("type pesquisa", "click Categoria · Todos", "click Categoria · Mercearia");
            // Substring(6) drops "label ", and the first two " · " fields give the ID and the
            // name; the filtered list must keep this order.
            Assert.Equal(new[] { "#4 · Água", "#5 · Refrigerante", "#3 · Suco de uva" },
                host.Screen().Split('\n').Where(line => line.StartsWith("label #")).Select(line => string.Join(" · ", line.Substring(6).Split(" · ").Take(2))));
        }

        [Fact]
        public void Job08_PreviewIsGeneratedRevalidatedAndCancelled()
        {
            var host = Support.Open(work: Support.Seeded());
            host.Run("click Reorganização", "click Gerar prévia");
            var screen = host.Screen();
            // Three moves total 16 units (6 + 4 + 6). Água is parked in Grãos [4] as temporary
            // support, Suco takes its place in Bebidas [1], then Água returns to the freed Grãos
            // [3]. Units with no destination are listed separately.
            Assert.Contains("label 3 movimentos sugeridos · 16 unidades\nlabel Alimentos · 12 unidades\nlabel Bebidas geladas · 4 unidades\n" +
                "label 1 · apoio temporário. 6 × Água #4 / Bebidas [1] → Grãos [4]\ntoggle [ ] Selecionar troca completa\n" +
                "label 2. 4 × Suco de uva #3 / Grãos [3] → Bebidas [1]\ntoggle [ ] Selecionar troca completa\n" +
                "label 3 · devolver à posição liberada. 6 × Água #4 / Grãos [4] → Grãos [3]\ntoggle [ ] Selecionar troca completa\n" +
                "label 0000000102/004 · 3 un. de Café permanecem na origem por falta de destino.\n" +
                "label 0000000103/001 · 5 un. de Sorvete permanecem na origem por falta de destino.", screen);
            host.Run("click Revalidar");
            Assert.Contains("label Os slots e o catálogo continuam iguais aos da prévia.", host.Screen());
            // Editing a slot directly in the game data, after the preview, is what makes the
            // second revalidation report a changed state.
            NPC_Manager.Instance.shelvesOBJ.transform.GetChild(0).GetComponent<Data_Container>().productInfoArray[1] = 7;
            host.Run("click Revalidar");
            Assert.Contains("label O estado mudou. Gere uma nova prévia.", host.Screen());
            // Cancelling removes the whole preview, including its summary line.
            host.Run("click Corredor", "click Gerar prévia", "click Cancelar");
            Assert.DoesNotContain("movimentos sugeridos", host.Screen());
        }

        [Fact]
        public void Job09_TransfersRunAsBatchAndAreRefusedWhileTheStoreIsOpen()
        {
            var host = Support.Open(work: Support.Seeded());
            host.Run("click Reorganização", "click Gerar prévia", "store open");
            // While the store is open the confirm button is shown disabled, with the
            // close-the-store message just above it.
            Assert.Contains("label Feche a loja antes de transferir.\nbutton Confirmar lote de 16 unidades da prévia (disabled)", host.Screen());
            // The batch runs only after the store closes; the one-second wait lets the transfers
            // finish before the state is read.
            host.Run("store closed", "click Confirmar lote de 16 unidades da prévia", "wait 1");
            var state = host.Do("state");
            // The state dump lists each fixture's slots as colon-separated pairs, in slot order.
            Assert.Contains("fixture 101 · 0:8 1:5 4:6 -1:0\nfixture 102 · 3:4 3:2 -1:0 2:3 4:0 -1:0 -1:0 -1:0", state);
            Assert.Contains("box · empty", state);
            Assert.Contains("label 16/16 unidades confirmadas. Transferência concluída.", host.Screen());
        }

        [Fact]
        public void Job10_MapDrawsThePlanZoomsPansFitsAndSelects()
        {
            var host = Support.Open(work: Support.Seeded());
            host.Run("click Mapa");
            var plan = host.Screen();
            // Map labels carry pixel coordinates, so these lines pin the exact plan layout.
            Assert.Contains("label (193, 198) Grãos\nlabel (186, 99) Bebidas\nlabel (150, 171) Corredor Alimentos\nlabel (130, 72) Corredor Bebidas geladas\nlabel (246, 277) Entrada\nlabel (279, 198) #03\nlabel (427, 159) Área 1", plan);
            Assert.Contains("label Legenda das categorias\nlabel Bebidas\nlabel Congelados\nlabel Mercearia", plan);
            Assert.Contains("label Vista de frente · de cima para baixo\nlabel 01 · Arroz\nlabel Mercearia · 8 un.\nlabel 02 · Feijão", plan);
            // Zooming with + and the scroll wheel, then dragging, gives 1.6× and moves Grãos away
            // from its original coordinates.
            host.Run("click +", "mouse scroll 300 150 0 -1", "mouse down 300 150", "mouse drag 330 170 30 20", "mouse up 330 170");
            Assert.Contains("label 1.6×", host.Screen());
            Assert.DoesNotContain("label (193, 198) Grãos", host.Screen());
            // Enquadrar restores the framing, so the click at (215, 108) lands on fixture 102 and
            // opens its details.
            host.Run("click Enquadrar", "mouse down 215 108", "mouse up 215 108");
            Assert.Contains("label Bebidas\nlabel Corredor Bebidas geladas\nlabel Nome personalizado\nfield mapNome102 = \"Bebidas\"", host.Screen());
            Assert.Contains("label Posições na ordem do jogo\nlabel 01 · Água", host.Screen());
        }

        [Fact]
        public void Job11_MapEditingRequestsATransferAndAssignsASlotForRestocking()
        {
            var work = Support.Seeded();
            var host = Support.Open(work: work);
            // A 2-unit transfer is added and withdrawn first. Only the 4-unit one should remain
            // and reach the preview.
            host.Run("click Mapa", "mouse down 215 108", "mouse up 215 108", "type mapNome102 Sucos", "click Definir categorias", "click ○ Bebidas",
                "click Fechar categorias", "click Escolher produto 1", "click Suco de uva · Vale Doce", "click Adicionar transferência · 2 un.", "click Retirar da lista",
                "click Escolher produto 1", "click Suco de uva · Vale Doce", "click Adicionar transferência · 4 un.");
            Assert.Contains("label Transferência adicionada à prévia em Reorganização.", host.Screen());
            // Assigning Refrigerante for restocking puts product 5 with zero units into the slot
            // shown in the state dump below.
            host.Run("click Escolher produto 2", "click Refrigerante · Bolha", "click Designar para reposição", "wait 0.3", "click Salvar cadastro");
            Assert.Contains("fixture 102 · 4:6 3:2 -1:0 2:3 4:0 5:0 -1:0 -1:0", host.Do("state"));
            var note = Support.Notes(work).Fixtures[1];
            Assert.Equal(("Sucos", 1), (note.Name, note.Categories.Single()));
            // Choices made on the map are stored with MapOnly true; the first preference, for slot
            // 0, is stored with MapOnly false.
            Assert.Equal(new[] { (0, 3, false), (2, 3, true), (5, 5, true) }, note.SlotPreferences.Select(choice => (choice.Slot, choice.ProductId, choice.MapOnly)));
            host.Run("click Reorganização", "click Gerar prévia");
            // The map's transfer request becomes the first move of a fresh preview, labelled as
            // coming from the map.
            Assert.Contains("label 1 · pedido do mapa. 4 × Suco de uva #3 / Grãos [3] → Sucos [3]", host.Screen());
        }

        [Fact]
        public void Job12_OffDisplayStockIsAssignedASlot()
        {
            var host = Support.Open(work: Support.Seeded());
            host.Run("click Sem exposição");
            Assert.Contains("label 1 produto(s) · 8 un. no depósito", host.Screen());
            // Designating position 3 puts the off-display product into that empty slot with zero
            // units, as the state line shows.
            host.Run("click Refrigerante · Bolha · 8 un.", "click Bebidas · 5 posição(ões)", "click \"Designar posição 3\"", "wait 0.3");
            Assert.Contains("fixture 102 · 4:6 3:2 5:0", host.Do("state"));
            Assert.Contains("label Produto atribuído à posição vazia. O repositor pode abastecê-la quando houver estoque.", host.Screen());
        }

        [Fact]
        public void Job13_SettingsSwitchLanguageLabelsAndShortcutAndKeepThem()
        {
            var work = Support.Seeded();
            var host = Support.Open(work: work);
            host.Run("click Reorganização", "click Gerar prévia", "click Configurações", "click English", "click Reorganization");
            // After switching to English, preview text already generated is shown in the new
            // language.
            Assert.Contains("label 0000000103/001 · 5 units of Sorvete remain at the source because there is no destination.", host.Screen());
            host.Run("click Settings", "click Show labels", "slide Label size 20", "type atalho Ctrl", "click Save optional shortcut");
            // "Ctrl" is rejected as a key, and the message names the accepted forms.
            Assert.Contains("label Invalid key. Enter L or a key and modifier, such as L + LeftShift.", host.Screen());
            host.Run("type atalho L + Escape", "click Save optional shortcut");
            // L + Escape parses but is refused because it has a known conflict.
            Assert.Contains("label This shortcut has a known conflict.", host.Screen());
            host.Run("type atalho L + LeftShift", "click Save optional shortcut");
            // Reopening on the same folder shows that the language, label visibility, label size
            // and shortcut are kept.
            host = Support.Open(work: work);
            host.Run("click Settings");
            var screen = host.Screen();
            Assert.Contains("toggle [ ] Show labels\nlabel Label size · 20", screen);
            Assert.Contains("label Current shortcut · L + LeftShift", screen);
            host.Run("click Restore without shortcut");
            // Restoring leaves no shortcut at all, shown as None.
            Assert.Contains("label Current shortcut · None", host.Screen());
        }

        [Fact]
        public void Job14_WorldLabelsShowLinkedFixturesInTheirAisleColour()
        {
            // Start, unlike Open, leaves the window closed. After 1.5 seconds the world labels of
            // linked fixtures appear in their aisle colours.
            var host = Support.Start(work: Support.Seeded());
            host.Run("wait 1.5");
            Assert.Matches(@"^box \(\d+, \d+\) #01  Grãos #FACC70\nbox \(\d+, \d+\) #02  Bebidas #78F0D4$", host.Screen());
            host.Run("menu");
            // Opening the menu hides every world label.
            Assert.DoesNotContain("box", host.Screen());
        }
    }
}
