/*
 * Starts the desktop viewer or, when asked on the command line, runs a scripted self-test instead.
 * The self-test builds a sample snapshot in memory, writes it to XML and reads it back, and then
 * passes the copy it read back through every view and helper in turn. Each check throws on a
 * mismatch, so a test-result file is written only when every step has passed. All images and text
 * files the test produces go into the folder named by the second argument.
 */
using WinFormsApp=System.Windows.Forms.Application;

namespace LorriTor;

static class Program {
    [STAThread]
    public static int Main(string[] args) {
        ApplicationConfiguration.Initialize();
        // Self-test mode needs exactly two arguments, as in "--self-test out". Any other count
        // falls through to the normal window, even if one of the arguments is "--self-test".
        if (args.Length == 2 && args[0] == "--self-test") {
            return SelfTest(args[1]);
        }
        // The mode flags are tested in a fixed order (highlight, then printer, then inventory), so
        // the first one present wins. When none is given, the mode is an empty string.
        string initialMode = args.Contains("--highlight") ? "Подсветка блоков" : args.Contains("--printer") ? "Принтер" : args.Contains("--inventory") ? "Заполненность инвентарей" : "";
        // The autopilot flag is read on its own, so it can be combined with any mode flag.
        WinFormsApp.Run(new MainForm(test: false, showAutopilot: args.Contains("--autopilot"), initialMode));
        return 0;
    }

    static int SelfTest(string folder) {
        GameRestart.VerifyReconnect();
        Directory.CreateDirectory(folder);
        // The values here are what the checks below test against. For example, the four ores and
        // two asteroids must become three rows in two groups once stone is left out.
        var source = new Snapshot { Status="ТЕСТОВЫЕ ДАННЫЕ • LOD2: оценка объёма • камень исключён", World="Тестовый мир", LoadedAsteroids=2, RadiusMeters=5000, ScanLod=2, EspStatus="ESP включён (тестовые данные)" };
        source.Asteroids.Add(new AsteroidInfo { Id=1, Name="Asteroid_01", Progress=100, Status="Завершён", DistanceMeters=900, ScanLod=2, SkippedChunks=120, SamplesRead=524288 });
        source.Asteroids.Add(new AsteroidInfo { Id=2, Name="Asteroid_02", Progress=42, Status="Сканирование", DistanceMeters=2300, ScanLod=2 });
        source.Ores.Add(new OreInfo { AsteroidId=1, Asteroid="Asteroid_01", Ore="Iron", VolumeM3=12400.25, DistanceMeters=820.5, Progress=100, Complete=true, X=10.5, Y=-20, Z=30 });
        source.Ores.Add(new OreInfo { AsteroidId=2, Asteroid="Asteroid_02", Ore="Uranium", VolumeM3=340.125, DistanceMeters=2310, Progress=42, X=2345, Y=56, Z=-5 });
        source.Ores.Add(new OreInfo { AsteroidId=1, Asteroid="Asteroid_01", Ore="Nickel", VolumeM3=1700, DistanceMeters=901, Progress=100, Complete=true, ScanLod=2 }); source.Ores.Add(new OreInfo { AsteroidId=1, Asteroid="Asteroid_01", Ore="Stone", VolumeM3=999999, DistanceMeters=800, Progress=100, Complete=true });
        // ScanLod is set after construction so that the round-trip check can show this field
        // survives XML.
        source.Ores[0].ScanLod = 2; source.Ores[1].ScanLod = 2;
        var ship = new ShipInfo { Id = 500, Name = "Тестовый корабль", DistanceMeters = 1500, BlocksRead = 10, BlocksTotal = 10, Complete = true, Status = "Данные клиента" };
        // Tech2x is added twice, 12 and then 3. The check after the round trip expects 15, so Add
        // must sum repeated keys.
        ship.Inventory.Add("Tech2x", 12);
        ship.Inventory.Add("Tech2x", 3);
        ship.Mounted.Add("Tech4x", 8);
        ship.Stockpile.Add("Tech8x", 2);
        // A name that only starts with "Tech2x" must not change any counted field. Tech2x must
        // stay 15 and Tech4x must stay 0.
        ship.Inventory.Add("Tech2xFake", 999);
        source.Ships.Add(ship);
        source.OreCalculatorSupported = true;
        source.Bases.Add(new BaseResources{Id=700,Name="Главная база",Distance=150,Utc=DateTime.UtcNow,Inventories=12,Refineries=2,Stock=new(){new(){Id="Ore/Iron",Kind="Ore",Name="Железная руда",Amount=10000},new(){Id="Ingot/Iron",Kind="Ingot",Name="Железо",Amount=2000}},Recipes=new(){new(){Id="Iron",Seconds=1,Inputs=new(){new(){Id="Ore/Iron",Kind="Ore",Name="Железная руда",Amount=1}},Outputs=new(){new(){Id="Ingot/Iron",Kind="Ingot",Name="Железо",Amount=.7}}}},Machines=new(){new(){Name="Переработчик 1",Speed=1,Efficiency=1,Recipes=new(){"Iron"}},new(){Name="Переработчик 2",Speed=2,Efficiency=1.2,Recipes=new(){"Iron"}}}});
        source.Bases[0].Stock.Add(new(){Id="Ore/Ice",Kind="Ore",Name="Лёд",Amount=100000});
        string roundTripPath = Path.Combine(folder, "roundtrip.xml");
        Files.Write(roundTripPath, source);
        var roundTrip = Files.Read<Snapshot>(roundTripPath);
        // Every check from here on uses the copy read back from disk, so each one also tests
        // serialization.
        if (roundTrip.Ships.Count != 1 || roundTrip.Ships[0].Inventory.Tech2x != 15 || roundTrip.Ships[0].Mounted.Tech4x != 8 || roundTrip.Ships[0].Stockpile.Tech8x != 2 || roundTrip.Ships[0].Inventory.Tech4x != 0) throw new Exception("Ship separate counts/serialization failed");
        using (var shipForm = new Form { Width = 1200, Height = 500 }) {
            var shipView = new ShipView(); shipForm.Controls.Add(shipView); shipForm.Show();
            // Calling Render twice with the same data must update the existing row, not add a
            // second one.
            shipView.Render(roundTrip, false); if (shipView.RowCount != 1) throw new Exception("Ship row missing");
            shipView.Render(roundTrip, false); if (shipView.RowCount != 1) throw new Exception("Duplicate ship row");
            // A ship whose inventory, mounted and stockpile counts are all zero stays hidden. Each
            // of the next steps raises one count to 1 and must bring a second row, then sets it
            // back to zero and must remove that row.
            var zero = new ShipInfo { Id = 501, Name = "Без технологий" }; roundTrip.Ships.Add(zero); shipView.Render(roundTrip, false);
            if (shipView.RowCount != 1) throw new Exception("Zero-tech ship visible");
            zero.Stockpile.Tech8x = 1; shipView.Render(roundTrip, false); if (shipView.RowCount != 2) throw new Exception("Stockpile-only ship hidden");
            zero.Stockpile.Tech8x = 0; zero.Mounted.Tech4x = 1; shipView.Render(roundTrip, false); if (shipView.RowCount != 2) throw new Exception("Mounted-only ship hidden");
            zero.Mounted.Tech4x = 0; shipView.Render(roundTrip, false); if (shipView.RowCount != 1) throw new Exception("Depleted ship still visible"); roundTrip.Ships.Remove(zero);
            // Rendering an empty snapshot must drop every row. The view therefore keeps no ship
            // that is absent from the latest data.
            Application.DoEvents(); using var shipBitmap = new Bitmap(shipForm.Width, shipForm.Height); shipForm.DrawToBitmap(shipBitmap, new Rectangle(Point.Empty, shipBitmap.Size)); shipBitmap.Save(Path.Combine(folder, "ships-test.png")); shipView.Render(new Snapshot(), false); if (shipView.RowCount != 0) throw new Exception("Unloaded ship retained");
        }
        // Ores[1] is the uranium entry, which was never marked complete, so it must come back
        // false.
        if (roundTrip.Ores.Count != 4 || roundTrip.Ores[0].VolumeM3 != 12400.25 || roundTrip.Ores[1].Complete || roundTrip.Ores[0].ScanLod != 2) throw new Exception("XML roundtrip failed");
        // Writing to the same path again must fully replace the earlier content, not add to it.
        Files.Write(roundTripPath, new Snapshot { Status = "replacement" });
        if (Files.Read<Snapshot>(roundTripPath).Status != "replacement") throw new Exception("Atomic replacement failed");
        // Validate replaces a NaN radius with 5000, lowers a budget of 100 to 5 and raises -5
        // asteroids to 0.
        var bounded = new Settings { RadiusMeters=double.NaN, BudgetMilliseconds=100, MaxAsteroids=-5 }; bounded.Validate(); if (bounded.RadiusMeters!=5000||bounded.BudgetMilliseconds!=5||bounded.MaxAsteroids!=0) throw new Exception("Bounds failed");
        // 250 must survive validation unchanged, so the maximum asteroid count has no upper cap.
        bounded.MaxAsteroids=250; bounded.Validate(); if(bounded.MaxAsteroids!=250) throw new Exception("Asteroid count is still capped");
        using var form = new MainForm(test:true,showAutopilot:false,"");
        form.Show(); form.Render(roundTrip); Application.DoEvents();
        if (form.RowCount != 3 || form.GroupCount != 2) throw new Exception("Rows/groups missing or stone visible");
        // Choosing asteroid 1 leaves its iron and nickel rows. Passing null clears the selection
        // again.
        form.SelectAsteroid(1); if (form.RowCount != 2) throw new Exception("Asteroid selection failed");
        form.SelectAsteroid(null);
        using (var bmp = new Bitmap(form.Width, form.Height)) {
            form.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
            bmp.Save(Path.Combine(folder, "viewer-test.png"));
        }
        // A Russian-language term must match the ore names here and leave only the uranium row.
        form.SetFilter("уран"); if (form.RowCount != 1) throw new Exception("Russian filter failed"); form.SetFilter("");
        // A comma-separated filter must match uranium but not iron, and an empty filter must not
        // match stone.
        if (!OreRules.Matches(roundTrip.Ores[1], "золото, уран") || OreRules.Matches(roundTrip.Ores[0], "золото, уран") || OreRules.Matches(roundTrip.Ores[3], "")) throw new Exception("In-game ore filter failed");
        // A snapshot stamped 20 seconds in the past must be flagged as stale.
        roundTrip.Utc = DateTime.UtcNow.AddSeconds(-20); form.Render(roundTrip); if (!form.IsStale) throw new Exception("Stale detection failed");
        // Coordinates are written with two decimals, so 10.5 becomes 10.50.
        if (MainForm.Gps(roundTrip.Ores[0]) != "GPS:LorriTor Iron:10.50:-20.00:30.00:") throw new Exception("GPS formatting failed");
        form.VerifyStableUpdates(); form.VerifyResourceSetting(); BlockHighlightView.Verify(folder);
        using (var calcForm = new Form { ClientSize=new Size(1100,720) }) { var calc=new OreCalculatorView(); calcForm.Controls.Add(calc); calcForm.Show(); Application.DoEvents(); calc.Verify(roundTrip,folder); }
        using (var invForm = new Form { ClientSize=new Size(1100,720) }) { var inv=new InventoryFillView(); invForm.Controls.Add(inv); invForm.Show(); Application.DoEvents(); inv.Verify(folder); }
        using (var printerForm=new Form{ClientSize=new Size(1200,720)}){var printer=new PrinterView(test:true);printerForm.Controls.Add(printer);printerForm.Show();Application.DoEvents();printer.Verify(folder);}
        using (var autopilotForm=new Form{ClientSize=new Size(1100,720)}){var autopilot=new AutopilotView(test:true);autopilotForm.Controls.Add(autopilot);autopilotForm.Show();Application.DoEvents();autopilot.VerifyAndCapture(folder);autopilot.VerifyFleetAndCapture(folder);}
        string gps = GpsExport.Build(roundTrip);
        // Three line breaks stand for the three non-stone ores. The export must also mark partial
        // data, and the only incomplete ore here is the uranium one.
        if (gps.Count(c => c == '\n') != 3 || gps.Contains("Stone") || !gps.Contains(":10.50:-20.00:30.00:") || !gps.Contains("[partial]")) throw new Exception("Bulk GPS export failed");
        // The same ore object is added a second time, and the export must stay identical. The
        // object is then removed so that later use sees the original list.
        var duplicate=roundTrip.Ores[0]; roundTrip.Ores.Add(duplicate); if(GpsExport.Build(roundTrip)!=gps) throw new Exception("GPS export deduplication failed"); roundTrip.Ores.RemoveAt(roundTrip.Ores.Count-1);
        File.WriteAllText(Path.Combine(folder, "gps-export-test.txt"), gps);
        // This file is reached only if no check above has thrown, so its presence means the whole
        // run passed.
        File.WriteAllText(Path.Combine(folder, "test-result.txt"), "PASS: XML roundtrip; atomic replace; unlimited/count settings; asteroid groups; stone hidden; filter; stale detection; GPS; stable row/node identity; sorting; selection; scroll; collapsed groups; add/remove updates; autopilot route selection retention; stale launch blocked; GPS landing command; autopilot UI capture.");
        return 0;
    }
}
