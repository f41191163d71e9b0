/*
 * A WinForms panel that lets the user choose an autopilot mode, a target and flight options, then
 * turns them into an AutopilotCommand. Send writes that command to Files.AutopilotPath, or keeps
 * it in testCommand when the view is built in test mode. Render handles the incoming side: it
 * stores each Snapshot in latest, refreshes the ship, fleet, welding-projector and connector
 * lists, decides whether start is enabled, and rebuilds the status and telemetry text.
 * StartFlight, SaveDock and SelectRemote all read latest and do nothing when it is missing or more
 * than five seconds old. Choices that must survive a restart leave through save callbacks
 * installed by the Configure methods.
 */
namespace OreScope;

sealed class AutopilotView : UserControl
{
  /// <summary>
  /// Ship picker. After RenderRemotes runs, item 0 is always a placeholder with Id 0 that stands
  /// for the ship the player is currently controlling. SelectedRemoteId maps that placeholder, or
  /// no selection at all, to 0, and StartFlight treats 0 as "no remote controller".
  /// </summary>
  readonly ComboBox remoteController = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 650, DropDownWidth = 1000 };
  readonly Label remoteHelp = new() { AutoSize = true, MaximumSize = new(650, 0) };
  /// <summary>
  /// The user's remote choice, tied to the world it was made in. RenderRemotes applies it only when
  /// the snapshot's World equals rememberedRemoteWorld, so a choice made in one world never
  /// preselects a ship in another.
  /// </summary>
  long rememberedRemote;
  /// <summary>
  /// remoteSelectionSession holds the plugin session that last received a SelectShip command.
  /// RenderRemotes compares it with the current session so the selection is resent once per new
  /// session, not on every render.
  /// </summary>
  string rememberedRemoteWorld = "", remoteSelectionSession = "";
  /// <summary>
  /// Set while RenderRemotes clears and refills the list, so the SelectedIndexChanged handlers
  /// ignore those programmatic changes and neither save nor send anything.
  /// </summary>
  bool renderingRemotes;
  /// <summary>
  /// Persistence callback for the remote choice, taking the world and the remote id; it stays null
  /// until ConfigureRemoteController is called.
  /// </summary>
  Action<string, long>? saveRemote;
  long SelectedRemoteId => (remoteController.SelectedItem as RemoteControllerInfo)?.Id ?? 0;

  /// <summary>
  /// Builds the whole layout in code. A header row holds the start and stop buttons. The left area
  /// holds the ship picker, the mode tiles and the target pickers above a status label, and the
  /// right side is a tab control with settings, state and help pages. With test set, commands go to
  /// testCommand and the saved-place lists use throw-away temporary files. Start is left disabled
  /// until Render sees a usable snapshot.
  /// </summary>
  public AutopilotView(bool test)
  {
    this.test=test;Dock=DockStyle.Fill;AutoScroll=false;BackColor=Color.FromArgb(25,35,49);ForeColor=Color.Gainsboro;var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Padding=new(12)};root.ColumnStyles.Add(new(SizeType.Percent,100));root.RowStyles.Add(new(SizeType.Absolute,48));root.RowStyles.Add(new(SizeType.Percent,100));Controls.Add(root);
    // Stop skips every check StartFlight makes: it sends a command that carries only Mode=Stop,
    // with no session, even when no snapshot has arrived or the last one is stale.
    var command=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Margin=Padding.Empty};command.Controls.Add(new Label{Text="АВТОПИЛОТ",AutoSize=true,Font=new("Segoe UI",14,FontStyle.Bold),Margin=new(0,5,24,0)});start.Text="ЗАПУСК";start.AutoSize=false;start.Size=new(112,34);start.BackColor=Color.FromArgb(31,91,130);start.ForeColor=Color.White;start.FlatStyle=FlatStyle.Flat;command.Controls.Add(start);var stop=new Button{Text="СТОП",Size=new(112,34),BackColor=Color.FromArgb(125,42,48),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};stop.Click+=(_,_)=>Send(new AutopilotCommand{Mode=AutopilotMode.Stop});start.Click+=(_,_)=>StartFlight();command.Controls.Add(stop);root.Controls.Add(command,0,0);
    // The right-hand column is fixed at 340 px; the 290 px caps used for help labels and check
    // boxes further down are sized to fit inside it.
    var content=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty};content.ColumnStyles.Add(new(SizeType.Percent,100));content.ColumnStyles.Add(new(SizeType.Absolute,340));content.RowStyles.Add(new(SizeType.Percent,100));root.Controls.Add(content,0,1);
    var left=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty};left.ColumnStyles.Add(new(SizeType.Percent,100));left.RowStyles.Add(new(SizeType.Percent,100));left.RowStyles.Add(new(SizeType.Absolute,86));content.Controls.Add(left,0,0);
    // The status label sits in a fixed 86 px row under the scrolling stack, so the compact status
    // stays visible however far the target pickers scroll.
    FlowLayoutPanel stack=new(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new(0,0,8,0),Margin=Padding.Empty};left.Controls.Add(stack,0,0);status.Dock=DockStyle.Fill;status.AutoSize=false;status.Padding=new(4,8,4,0);status.MaximumSize=Size.Empty;left.Controls.Add(status,0,1);
    stack.Controls.Add(new Label { Text = "Корабль / удалённое управление", AutoSize = true });
    // The remote is stored together with the current world and passed to saveRemote, including 0
    // for the placeholder. SelectRemote then asks the plugin to switch ships at once. The handler
    // does nothing before the first snapshot, because both the world and the session come from
    // latest. BuildFleetUi attaches a second handler to this same event.
    stack.Controls.Add(remoteController);stack.Controls.Add(remoteHelp);remoteController.SelectedIndexChanged+=(_,_)=>{if(renderingRemotes||latest==null)return;rememberedRemote=SelectedRemoteId;rememberedRemoteWorld=latest.World;saveRemote?.Invoke(rememberedRemoteWorld,rememberedRemote);SelectRemote();};
    // The height of 280 is only a starting value; FitLayout recomputes it from the stack's client
    // size whenever the stack is resized.
    var modeAndTarget=new TableLayoutPanel{ColumnCount=2,RowCount=1,Margin=Padding.Empty,Height=280};modeAndTarget.ColumnStyles.Add(new(SizeType.Percent,50));modeAndTarget.ColumnStyles.Add(new(SizeType.Percent,50));modeAndTarget.RowStyles.Add(new(SizeType.Percent,100));
    var targets=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Margin=new(8,8,0,0)};
    mode.Dock=DockStyle.Top;modeAndTarget.Controls.Add(mode,0,0);modeAndTarget.Controls.Add(targets,1,0);stack.Controls.Add(modeAndTarget);
    targets.Controls.Add(targetLabel);
    // The selected index is passed straight to asteroid.SetSortOrder, so the item order is the
    // sort code. VerifyAndCapture expects 1 to put the largest ore volume first, 2 to sort by
    // asteroid name and 3 to sort by localized ore name; index 0 is the default.
    asteroidSort.Items.AddRange(new object[] {
      "По расстоянию: ближние сначала",
      "По объёму ресурсов: больше сначала",
      "По названию астероида: А–Я",
      "По названию руды: А–Я" });
    asteroidSort.SelectedIndex=0;
    asteroidSort.SelectedIndexChanged+=(_,_)=>asteroid.SetSortOrder(asteroidSort.SelectedIndex);
    targets.Controls.Add(asteroidSort);
    targets.Controls.Add(asteroid);targets.Controls.Add(route);targets.Controls.Add(gps);targets.Controls.Add(coordinateInput);
    targets.Controls.Add(weldProjector);targets.Controls.Add(weldingHelp);
    // In test mode each instance gets its own temporary file named with a new Guid, so
    // verification never reads or overwrites the user's landing-places.xml. Before the first
    // snapshot the world delegate returns an empty string.
    savedLanding=new SavedLandingView(gps,()=>latest?.World??"",test?Path.Combine(Path.GetTempPath(),$"OreScope-landing-test-{Guid.NewGuid()}.xml"):Path.Combine(Files.Folder,"landing-places.xml"),false);targets.Controls.Add(savedLanding);
    // Same component as the landing list, but bound to the coordinate box, to
    // coordinate-places.xml, and with the last flag set to true.
    savedCoordinates=new SavedLandingView(coordinateInput,()=>latest?.World??"",test?Path.Combine(Path.GetTempPath(),$"OreScope-coordinate-test-{Guid.NewGuid()}.xml"):Path.Combine(Files.Folder,"coordinate-places.xml"),true);targets.Controls.Add(savedCoordinates);
    var tabs=new TabControl{Dock=DockStyle.Fill,Margin=new(8,0,0,0)};content.Controls.Add(tabs,1,0);
    // NewTab adds each page to tabs and returns the scrolling panel that page content goes into.
    FlowLayoutPanel modePage=NewTab("Настройки"), stateTab=NewTab("Состояние"), help=NewTab("Справка");FlowLayoutPanel options=new(){AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};
    // Both threshold boxes call saveResourceSettings with the battery and hydrogen values
    // together, so the callback always receives the current pair whichever box changed.
    options.Controls.Add(new Label { Text = "Макс. скорость, м/с", AutoSize = true });options.Controls.Add(speed);options.Controls.Add(new Label { Text = "Отступ от астероида, м", AutoSize = true });options.Controls.Add(clearance);options.Controls.Add(new Label{Text="Минимальный заряд батарей, %",AutoSize=true});options.Controls.Add(minimumBattery);options.Controls.Add(new Label{Text="Минимальный запас водорода, %",AutoSize=true});options.Controls.Add(minimumHydrogen);minimumBattery.ValueChanged+=(_,_)=>saveResourceSettings?.Invoke((double)minimumBattery.Value,(double)minimumHydrogen.Value);minimumHydrogen.ValueChanged+=(_,_)=>saveResourceSettings?.Invoke((double)minimumBattery.Value,(double)minimumHydrogen.Value);
    // Only veinsOnly's CheckedChanged is handled. Both radio buttons sit in the same panel, so
    // checking wholeAsteroid unchecks veinsOnly and raises the same event. The minimum pass length
    // box is enabled only in whole-asteroid mode, which matches the help text saying vein passes
    // pick their own length.
    miningOptions.FlowDirection=FlowDirection.TopDown;var modes=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};modes.Controls.Add(wholeAsteroid);modes.Controls.Add(veinsOnly);miningOptions.Controls.Add(modes);veinsOnly.CheckedChanged+=(_,_)=>{miningDistance.Enabled=!veinsOnly.Checked;saveMiningTarget?.Invoke(veinsOnly.Checked);};miningOptions.Controls.Add(new Label { Text = "Жилы выбираются по фильтру руды. При пустом фильтре — все типы руды.", AutoSize = true, MaximumSize = new(290, 0), ForeColor = Color.Silver });miningDistance.Enabled=!veinsOnly.Checked;miningOptions.Controls.Add(new Label { Text = "Мин. проход (весь астероид), м", AutoSize = true });miningOptions.Controls.Add(miningDistance);miningOptions.Controls.Add(new Label { Text = "Подача, м/с", AutoSize = true });miningOptions.Controls.Add(miningSpeed);
    // uncoveredMining and autoDock share one callback that always receives both current values.
    miningOptions.Controls.Add(new Label { Text = "Скорость возврата из тоннеля, м/с", AutoSize = true });miningOptions.Controls.Add(miningReturnSpeed);miningOptions.Controls.Add(uncoveredMining);uncoveredMining.CheckedChanged+=(_,_)=>saveMiningPreferences?.Invoke(uncoveredMining.Checked,autoDock.Checked);autoDock.CheckedChanged+=(_,_)=>saveMiningPreferences?.Invoke(uncoveredMining.Checked,autoDock.Checked);miningOptions.Controls.Add(new Label{Text="Разрешить неполное перекрытие сечения бурами. Проверка свободного прохода остаётся включена.",AutoSize=true,MaximumSize=new(290,0),ForeColor=Color.Silver});
    dockOptions.Controls.Add(autoDock);
    dockOptions.Controls.Add(new Label { Text = "Коннектор корабля для стыковки", AutoSize = true });
    // A connector is remembered only when the list is not being rebuilt, a ship grid is known, and
    // a real connector is chosen (not the Id 0 placeholder). It is stored per ship grid in
    // connectorChoices, where RenderDockConnectors prefers it over the plugin's saved connector.
    dockOptions.Controls.Add(dockConnector);dockConnector.SelectedIndexChanged+=(_,_)=>{if(!renderingConnectors&&connectorGrid!=0&&dockConnector.SelectedItem is DockConnectorInfo c&&c.Id!=0){connectorChoices[connectorGrid]=c.Id;saveConnectorChoice?.Invoke(connectorGrid,c.Id);}};
    dockOptions.Controls.Add(rememberDock);
    dockOptions.Controls.Add(dockInfo);
    rememberDock.Click+=(_,_)=>SaveDock();
    // BuildFleetUi has to run here, after targetLabel and coordinateInput are already in targets,
    // because it inserts fleet controls at positions relative to them. The three option check
    // boxes lose AutoSize and get a fixed 290 × 42 size so long text wraps from the top-left.
    // FitWidth later resizes such boxes to the tab width.
    modePage.Controls.Add(options);modePage.Controls.Add(fastTravel);modePage.Controls.Add(atmospheric);modePage.Controls.Add(miningOptions);modePage.Controls.Add(dockOptions);BuildFleetUi(targets, modePage);foreach(var c in new Control[] {fastTravel,atmospheric,autoDock,dockInfo,miningHelp,flightHelp,sunHelp,baseHelp,coordinateHelp})c.MaximumSize=new(290,0);foreach(var b in new[] {fastTravel,atmospheric,autoDock}){b.AutoSize=false;b.Size=new(290,42);b.CheckAlign=ContentAlignment.TopLeft;b.TextAlign=ContentAlignment.TopLeft;}
    stateTab.Controls.Add(telemetry);telemetry.MaximumSize=new(290,0);help.Controls.Add(new Label { Text = "Сядьте в кабину. Для перелётов нужны двигатели по всем осям и гироскопы. Remote Control не требуется. Посадка: GPS на поверхности; подлёт из космоса автоматический.", AutoSize = true, MaximumSize = new(290, 0) });help.Controls.Add(miningHelp);help.Controls.Add(flightHelp);help.Controls.Add(sunHelp);help.Controls.Add(baseHelp);help.Controls.Add(coordinateHelp);
    stack.SizeChanged+=(_,_)=>FitLayout();
    FitLayout();
    // Visibility per mode index; StartFlight confirms the mapping: 0 asteroid, 1 tour, 2 landing,
    // 3 mining, 4 sun, 5 coordinates, 6 return to base, 7 welding, 8 formation, 9 group jump.
    // Later assignments deliberately override earlier ones: mode 6 hides the label and flight help
    // after the general rules, the mode 7 block changes the dock and flight options, and
    // FleetVisibility runs last for modes 8 and 9. options.Controls[2] is the stand-off label
    // added third. Clearance is shown below mode 8 but editable only in modes 0 and 1.
    mode.SelectedIndexChanged+=(_,_)=>{weldProjector.Visible=weldingHelp.Visible=mode.SelectedIndex==7;asteroidSort.Visible=(mode.SelectedIndex==0||mode.SelectedIndex==3);asteroid.Visible=(mode.SelectedIndex==0||mode.SelectedIndex==3);route.Visible=mode.SelectedIndex==1;gps.Visible=mode.SelectedIndex==2;savedLanding.Visible=mode.SelectedIndex==2;options.Visible=mode.SelectedIndex!=4 && mode.SelectedIndex!=9;options.Controls[2].Visible=clearance.Visible=mode.SelectedIndex<8;fastTravel.Visible=atmospheric.Visible=mode.SelectedIndex!=4;targetLabel.Visible=mode.SelectedIndex!=4;sunHelp.Visible=mode.SelectedIndex==4;flightHelp.Visible=mode.SelectedIndex!=4;coordinateInput.Visible=coordinateHelp.Visible=savedCoordinates.Visible=mode.SelectedIndex==5;baseHelp.Visible=mode.SelectedIndex==6;if(mode.SelectedIndex==6){targetLabel.Visible=false;flightHelp.Visible=false;}dockOptions.Visible=(mode.SelectedIndex==3||mode.SelectedIndex==6);autoDock.Visible=(mode.SelectedIndex==3);flightHelp.Text=mode.SelectedIndex==5?"Полёт к точке с обходом загруженных препятствий и торможением перед прибытием.":"Корабль обходит загруженные препятствия и останавливается с отступом от астероида.";clearance.Enabled=mode.SelectedIndex<2;miningOptions.Visible=miningHelp.Visible=mode.SelectedIndex==3;targetLabel.Text=mode.SelectedIndex==5?"Координаты назначения":mode.SelectedIndex==2?"GPS посадки":mode.SelectedIndex==1?"Отметьте астероиды для обхода":"Астероид";if(mode.SelectedIndex==7){targetLabel.Text="Проектор";flightHelp.Visible=false;fastTravel.Visible=false;dockOptions.Visible=true;autoDock.Visible=false;}FleetVisibility();};mode.SelectedIndex=0;start.Enabled=false;

    // Each page holds a top-down scrolling panel. Its Layout handler re-wraps the content to the
    // panel width minus 8 px, never below 100 px.
    FlowLayoutPanel NewTab(string title) { TabPage page=new(title){BackColor=BackColor,ForeColor=ForeColor,Padding=new(8)}; FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,}; panel.Layout+=(_,_)=>FitWidth(panel,Math.Max(100,panel.ClientSize.Width-8)); page.Controls.Add(panel); tabs.TabPages.Add(page); return panel; }
    // Local function that resizes the pickers from the current stack and targets sizes. With a
    // stack client width of 600, width is 572 and the ship picker stays at its 650 cap only when
    // it fits. The tile viewport is the targets height minus 76, clamped to 100–320: a height of
    // 300 gives 224, and 500 gives 320.
    void FitLayout()
    {
      int width=Math.Max(320,stack.ClientSize.Width-28);modeAndTarget.Width=width;modeAndTarget.Height=Math.Max(mode.Height+20,stack.ClientSize.Height-100);
      int targetWidth=Math.Max(140,targets.ClientSize.Width-24);asteroid.Width=targetWidth;route.Width=targetWidth;asteroidSort.Width=targetWidth;
      remoteController.Width=Math.Min(650,width);remoteHelp.MaximumSize=new(width,0);targetLabel.MaximumSize=new(targetWidth,0);weldProjector.Width=targetWidth;weldingHelp.MaximumSize=new(targetWidth,0);fleetShips.Width=targetWidth;
      int viewport=Math.Clamp(targets.ClientSize.Height-76,100,320);asteroid.SetViewportHeight(viewport);route.SetViewportHeight(viewport);
      gps.Width=coordinateInput.Width=Math.Min(650,targetWidth);savedLanding.FitWidth(targetWidth);savedCoordinates.FitWidth(targetWidth);
    }
  }

  /// <summary>
  /// Recursively caps every label, check box, radio button and flow panel at the given width; each
  /// nested panel gets 6 px less, but at least 100. It assigns only when the value differs, so
  /// being called from the page's Layout handler does not keep re-setting sizes that are already
  /// right. Fixed-size check boxes are resized to the full width at their 42 px height.
  /// </summary>
  static void FitWidth(Control parent, int width)
  {
    foreach(Control child in parent.Controls)
    {
      if(child is Label or CheckBox or RadioButton or FlowLayoutPanel)
      {
        Size limit=new(width,0);
        if(child.MaximumSize!=limit)child.MaximumSize=limit;
        if(child is CheckBox checkBox && !checkBox.AutoSize && checkBox.Size!=new Size(width,42))checkBox.Size=new(width,42);
      }
      if(child is FlowLayoutPanel panel)FitWidth(panel,Math.Max(100,width-6));
    }
  }

  /// <summary>
  /// The callback is cleared before the boxes are set, because setting Value raises ValueChanged,
  /// which would otherwise write the restored values straight back. Values are clamped to 0–100
  /// because NumericUpDown rejects values outside its Minimum and Maximum.
  /// </summary>
  internal void ConfigureResourceSettings(double battery, double hydrogen, Action<double,double> save) { saveResourceSettings=null;minimumBattery.Value=(decimal)Math.Clamp(battery,0d,100d);minimumHydrogen.Value=(decimal)Math.Clamp(hydrogen,0d,100d);saveResourceSettings=save; }
  /// <summary>
  /// Same pattern as above: restoring the check boxes with the callback detached stops
  /// CheckedChanged from saving the values it just loaded.
  /// </summary>
  internal void ConfigureMiningPreferences(bool uncovered, bool dock, Action<bool,bool> save) { saveMiningPreferences=null;uncoveredMining.Checked=uncovered;autoDock.Checked=dock;saveMiningPreferences=save; }
  /// <summary>
  /// Both radio buttons are set explicitly, so the restored state does not depend on the default
  /// Checked=true on veinsOnly.
  /// </summary>
  internal void ConfigureMiningTarget(bool veins, Action<bool> save) { saveMiningTarget=null;veinsOnly.Checked=veins;wholeAsteroid.Checked=!veins;saveMiningTarget=save; }
  /// <summary>
  /// Replaces all remembered per-grid connectors; null is treated as an empty list, and if a grid
  /// appears twice the later choice wins. No control value is touched here, so the callback can be
  /// installed directly.
  /// </summary>
  internal void ConfigureDockConnectors(IEnumerable<DockConnectorChoice> choices, Action<long,long> save) { connectorChoices.Clear();foreach(var choice in choices??Array.Empty<DockConnectorChoice>())connectorChoices[choice.ShipGridId]=choice.ConnectorId;saveConnectorChoice=save; }

  /// <summary>
  /// latest must be assigned first: RenderRemotes and RenderFleet read latest.World. A snapshot
  /// with no Autopilot status is rendered as a default, unsupported status, which keeps start
  /// disabled.
  /// </summary>
  public void Render(Snapshot snapshot, bool stale, string filter = "")
  {
    latest = snapshot;navigationOreFilter=filter??"";var s = snapshot.Autopilot ?? new();RenderRemotes(s, stale);RenderFleet(s, stale);
    // The projector list is rebuilt only when the id/name/remaining/total signature changes and
    // the dropdown is closed, so an open list is never reset under the user. A previous selection
    // that vanished is appended so it stays selected. For example, with 711 selected and the list
    // reversed, the signature changes, the list is rebuilt and the loop reselects 711 at index 0.
    var signature = string.Join("|", s.WeldingProjectors.Select(p => $"{p.Id}:{p.Name}:{p.Remaining}:{p.Total}"));if (!weldProjector.DroppedDown && !Equals(weldProjector.Tag, signature)) { var selected = weldProjector.SelectedItem as WeldingProjectorInfo;weldProjector.Items.Clear();foreach (var p in s.WeldingProjectors) weldProjector.Items.Add(p);if (selected != null && s.WeldingProjectors.All(p => p.Id != selected.Id)) weldProjector.Items.Add(selected);if (weldProjector.Items.Count > 0) weldProjector.SelectedIndex = 0;for (var i = 0; i < weldProjector.Items.Count; i++) if (((WeldingProjectorInfo)weldProjector.Items[i]).Id == selected?.Id) weldProjector.SelectedIndex = i;weldProjector.Tag = signature; }weldProjector.Enabled = !stale && !s.Active;RenderDockConnectors(s, stale);rememberDock.Enabled = !stale && s.DockingSupported && !s.Active;dockInfo.Text = s.DockSaved ? $"Сохранённая база: {s.DockName}" : s.AutomaticDockSaveSupported ? "База сохранится автоматически при запуске автобурения или автосварки из стыковки." : "База не сохранена. Пристыкуйтесь вручную и нажмите «Запомнить базу».";
    // Acknowledgement of a SaveDock request. When the plugin echoes the pending command id and
    // reports a dock recorded by that same command, mining auto-dock is ticked, which also fires
    // saveMiningPreferences. The pending id is cleared whether or not the save succeeded.
    if(pendingDockSave!=""&&s.CommandId==pendingDockSave){if(s.DockSaved&&s.DockRecordId==pendingDockSave)autoDock.Checked=true;pendingDockSave="";}
    // Start needs fresh data, plugin support and a session, and normally an idle autopilot. The
    // one exception: while a formation run is active (the formation target text), group jump mode
    // with remote jump support may start, which lets a formation switch straight into a group
    // jump.
    start.Enabled = !stale && s.Supported && (!s.Active || (mode.SelectedIndex == 9 && s.Target=="Боевое построение" && s.RemoteFleetJumpSupported)) && !string.IsNullOrEmpty(s.Session);
    // An asteroid is listed when the filter is blank, when one of its ores passes
    // OreRules.Matches, or when its name contains the trimmed filter, ignoring case. In
    // VerifyAndCapture, "Titanium" leaves only asteroid 1 and "Uranium" leaves none. The same
    // filtered set feeds both the single-target tiles and the route tiles.
    var matchingOres=snapshot.Ores.Where(o=>OreRules.Matches(o,filter)).Select(o=>o.AsteroidId).ToHashSet();
    var shown=snapshot.Asteroids.Where(a=>string.IsNullOrWhiteSpace(filter)||matchingOres.Contains(a.Id)||a.Name.Contains(filter.Trim(),StringComparison.OrdinalIgnoreCase))
      .ToArray();asteroid.Render(shown,snapshot,filter);route.Render(shown,snapshot);
    // The pending command counts as confirmed once the snapshot's CommandId equals it. Until then
    // the note says "waiting" for five seconds after sending and "not confirmed" after that;
    // nothing is resent automatically.
    string note=""; if (pendingId!="") { if(s.CommandId==pendingId)pendingId=""; else note=DateTime.UtcNow-pendingAt<TimeSpan.FromSeconds(5)?"\nКоманда отправлена, ожидание подтверждения…":"\nКоманда не подтверждена. Проверьте плагин; запуск автоматически не повторяется."; }
    // The full multi-line status is built first, only so it can be copied into telemetry below;
    // status itself is cut back to a compact form at the end of Render. A negative BrakingDistance
    // is shown as "no braking thrust". Thrust and weight are divided by 1000 for the kN labels.
    status.Text = $"{(stale?"Нет свежих данных — запуск недоступен.\n":"")}{s.State}\nКорабль: {s.Ship} • Цель: {s.Target}\nРасстояние: {s.Distance:N0} м • Скорость: {s.Speed:N1} м/с • Пройдено: {s.Visited}/{s.Total}\nУскорение: {s.Acceleration:N2} м/с² • Доступный разгон: {s.ForwardAcceleration:N2} • Торможение: {s.BrakeAcceleration:N2} м/с²\nТормозной путь с запасом: {(s.BrakingDistance<0?"нет тормозной тяги":s.BrakingDistance.ToString("N0")+" м")} • Предел скорости: {s.PlannedSpeed:N1} м/с\nЛимит скорости мира: {s.WorldSpeedLimit:N0} м/с\nВысота до корпуса: {s.Height:N1} м • Гравитация: {s.Gravity:N2} м/с² • Скорость вниз: {s.VerticalSpeed:N1} м/с\nАвтобурение: {s.Drills} буров • Сечение: {s.TunnelWidth:N1} × {s.TunnelHeight:N1} м • Пройдено: {s.MiningProgress:N1} м • Груз: {s.CargoPercent:N0}%\nАтмосферники: установлено {s.AtmosphericInstalled} • готовы {s.AtmosphericAvailable} • дают тягу {s.AtmosphericFiring}\nДоступная атмосферная тяга: {s.AtmosphericThrust/1000:N1} кН • Вверх: {s.AtmosphericLift/1000:N1} кН • Вес: {s.Weight/1000:N1} кН{note}";
    // Telemetry gets the full text plus fleet state, ETA, the mining mission, and battery and
    // hydrogen levels. A count of zero shows "not installed" instead of a percentage. ETA appears
    // only while a run is active on a plugin that reports it, and turns into "unavailable" when
    // data is stale. Status keeps only the stale warning, the state, distance, speed, ETA and the
    // pending note.
    telemetry.Text=status.Text;if(!string.IsNullOrEmpty(s.FleetState))telemetry.Text+="\n"+s.FleetState;var eta=(s.CoordinatesEtaSupported&&s.Active?"\nДо прибытия: "+(stale?"расчёт недоступен":EtaText(s.EstimatedArrivalSeconds)):"");telemetry.Text+=eta;if(!string.IsNullOrEmpty(s.MiningMissionState))telemetry.Text+="\n"+s.MiningMissionState+"\nПроходов: "+s.MiningPasses+" • Остаток по сканированию: "+s.MiningRemainingVolume.ToString("N1")+" м³";telemetry.Text+="\nБатареи: "+(s.Batteries>0?s.BatteryPercent.ToString("N1")+"% ("+s.Batteries+")":"не установлены")+"\nВодород: "+(s.HydrogenTanks>0?s.HydrogenPercent.ToString("N1")+"% (баков: "+s.HydrogenTanks+")":"баки не установлены");status.Text=(stale?"Нет свежих данных — запуск недоступен.\n":"")+s.State+"\nРасстояние: "+s.Distance.ToString("N0")+" м • Скорость: "+s.Speed.ToString("N1")+" м/с"+eta+note;
  }
  /// <summary>
  /// Rounds up to whole seconds and shows the two or three largest units. For example, 45751 s is
  /// 12 h 42 min 31 s, shown as "≈ 12 ч 42 мин"; 59.2 s becomes 60 and shows "≈ 1 мин 0 с".
  /// Negative or non-finite input means the plugin could not estimate, and anything over 365 days
  /// is shown as "more than a year".
  /// </summary>
  static string EtaText(double seconds)
  {
    if(!double.IsFinite(seconds)||seconds<0)return "расчёт недоступен";
    if(seconds>365*24*60*60)return "больше года";
    TimeSpan t=TimeSpan.FromSeconds(Math.Ceiling(seconds));
    return t.TotalDays>=1?$"≈ {t.Days} д {t.Hours} ч {t.Minutes} мин":t.TotalHours>=1?$"≈ {t.Hours} ч {t.Minutes} мин":$"≈ {t.Minutes} мин {t.Seconds} с";
  }
  /// <summary>
  /// Fills the settings shared by all modes, then runs the checks for the selected mode. Any failed
  /// check returns without sending: most report through a message box, while the remote and fleet
  /// checks write to the status label. Only a command that passes everything reaches Send.
  /// </summary>
  void StartFlight()
  {
    // Same freshness rule as SaveDock and SelectRemote: without a snapshot from the last five
    // seconds, the click is ignored without any message.
    if (latest == null || DateTime.UtcNow-latest.Utc>TimeSpan.FromSeconds(5) || !latest.Autopilot.Supported)return;
    // Sun mode is the only one allowed on plugins that cannot check battery and hydrogen before
    // departure.
    if (mode.SelectedIndex != 4&&!latest.Autopilot.DepartureResourcesSupported) { MessageBox.Show(this,"Для проверки батарей и водорода обновите плагин и перезапустите игру.");return; }
    // Every mode's settings are copied into the command, even ones the chosen mode does not use.
    var c=new AutopilotCommand{Session=latest.Autopilot.Session,Speed=(double)speed.Value,StandOff=(double)clearance.Value,FastTravel=fastTravel.Checked,UseAtmospheric=atmospheric.Checked,MiningDistance=(double)miningDistance.Value,MiningSpeed=(double)miningSpeed.Value,MiningReturnSpeed=(double)miningReturnSpeed.Value,DockAfterMining=autoDock.Checked,AllowUncoveredMining=uncoveredMining.Checked,RemoteControllerId=SelectedRemoteId};
    // With a remote selected, the plugin must already report that same remote and its grid.
    // Otherwise the command would fly a different ship, so it waits, relying on the SelectShip
    // command already sent by SelectRemote.
    if(c.RemoteControllerId>0&&(!latest.Autopilot.UnattendedSupported||latest.Autopilot.SelectedRemoteId!=c.RemoteControllerId||latest.Autopilot.ShipGridId!=(remoteController.SelectedItem as RemoteControllerInfo)?.GridId)){status.Text="Ожидание данных выбранного корабля. Если блок недоступен — приблизьтесь к кораблю и включите его.";return;}
    // The placeholder, or an empty list, sends connector 0.
    c.ShipConnectorId=(dockConnector.SelectedItem as DockConnectorInfo)?.Id??0;
    // The ore filter from the last Render goes with the command, so vein mining uses the same
    // filter that decided which asteroids are listed.
    c.MinimumBatteryPercent=(double)minimumBattery.Value;c.MinimumHydrogenPercent=(double)minimumHydrogen.Value;c.MiningTarget=veinsOnly.Checked?MiningTargetMode.Veins:MiningTargetMode.WholeAsteroid;c.MiningOreFilter=navigationOreFilter;
    // Modes 8 and 9 are handled by FleetCommand, which sets the mode, the members and the
    // destination itself.
    if (mode.SelectedIndex >= 8) { if(!FleetCommand(c))return; }
    else if (mode.SelectedIndex == 7) { if(!latest.Autopilot.WeldingSupported){MessageBox.Show(this,"Для автосварки обновите плагин и перезапустите игру.");return;}var projector=weldProjector.SelectedItem as WeldingProjectorInfo;if(projector==null){MessageBox.Show(this,"Загрузите чертёж в проектор и выберите его в списке.");return;}c.Mode=AutopilotMode.Welding;c.WeldProjectorId=projector.Id; }
    else if (mode.SelectedIndex == 6) { if(!latest.Autopilot.ReturnBaseSupported){MessageBox.Show(this,"Для возврата на базу обновите плагин и перезапустите игру.");return;}if(!latest.Autopilot.DockSaved){MessageBox.Show(this,"Сначала пристыкуйтесь к базе вручную и нажмите «Запомнить базу».");return;}c.Mode=AutopilotMode.ReturnBase; }
    else if (mode.SelectedIndex == 5) { if(!latest.Autopilot.CoordinatesSupported){MessageBox.Show(this,"Для полёта к координатам обновите плагин и перезапустите игру.");return;}c.Mode=AutopilotMode.Coordinates;if(!NavigationRules.TryCoordinates(coordinateInput.Text,out var x,out var y,out var z)){MessageBox.Show(this,"Введите GPS-строку либо три координаты X; Y; Z.");return;}c.X=x;c.Y=y;c.Z=z; }
    else if (mode.SelectedIndex == 4) { if(!latest.Autopilot.SunSupported){MessageBox.Show(this,"Для разворота к Солнцу обновите плагин и перезапустите игру.");return;}c.Mode=AutopilotMode.Sun; }
    else if (mode.SelectedIndex == 2) { c.Mode=AutopilotMode.Landing;if(!NavigationRules.TryGps(gps.Text,out var x,out var y,out var z)){MessageBox.Show(this,"Вставьте GPS из игры: GPS:Название:X:Y:Z:");return;}c.X=x;c.Y=y;c.Z=z; }
    else if (mode.SelectedIndex == 1) {
      // The route is the set of checked tour tiles. The filter in Render drops hidden tiles from
      // it, as VerifyAndCapture checks.
      c.Mode=AutopilotMode.Tour;
      c.Route=route.CheckedIds.ToList();
      if(c.Route.Count==0){MessageBox.Show(this,"Отметьте астероиды для обхода.");return;}
    }
    else {
      // These mining checks run in order, so an old plugin reports the most basic missing feature
      // first.
      if (mode.SelectedIndex == 3 && !latest.Autopilot.MiningSupported) { MessageBox.Show(this, "Для автобурения обновите плагин и перезапустите игру."); return; }
      if (mode.SelectedIndex == 3 && (!latest.Autopilot.MultiPassMiningSupported)) { MessageBox.Show(this, "Для добычи жил и нескольких проходов обновите плагин и перезапустите игру."); return; }
      if (mode.SelectedIndex == 3 && uncoveredMining.Checked && !latest.Autopilot.UncoveredMiningSupported) { MessageBox.Show(this, "Для режима «Не перекрытые зоны» обновите плагин и перезапустите игру."); return; }
      // The default return speed of 0.3 m/s is accepted even by plugins without adjustable return
      // speed; any other value needs MiningAirTravelSupported.
      if (mode.SelectedIndex == 3 && miningReturnSpeed.Value!=.3M && !latest.Autopilot.MiningAirTravelSupported) { MessageBox.Show(this, "Для регулировки скорости возврата обновите плагин и перезапустите игру."); return; }
      // Returning to base after mining needs docking support and either a dock already saved or a
      // plugin that can save it automatically on launch.
      if (mode.SelectedIndex == 3 && autoDock.Checked && (!latest.Autopilot.DockingSupported||(!latest.Autopilot.DockSaved&&!latest.Autopilot.AutomaticDockSaveSupported))) { MessageBox.Show(this, "Сначала запомните стыковку с базой либо обновите плагин для автоматического сохранения базы."); return; }
      // Modes 0 and 3 share the asteroid tile selection and differ only in the command mode.
      c.Mode = mode.SelectedIndex == 3 ? AutopilotMode.Mining : AutopilotMode.Asteroid;
      // SelectedId is null when no tile is selected, and that blocks the launch.
      var selected=asteroid.SelectedId; if (selected is not {} asteroidId) { MessageBox.Show(this, "Выберите астероид."); return; } c.AsteroidId = asteroidId;
    }
    Send(c);
  }
  /// <summary>
  /// Sends a RecordDock command and remembers its id in pendingDockSave, so Render can tick
  /// auto-dock once the plugin confirms a dock saved by this command. It is refused while a run is
  /// active or when data is stale.
  /// </summary>
  void SaveDock()
  {
    if (latest == null || DateTime.UtcNow-latest.Utc>TimeSpan.FromSeconds(5) || latest.Autopilot.Active || !latest.Autopilot.DockingSupported)return;var c=new AutopilotCommand{Mode=AutopilotMode.RecordDock,Session=latest.Autopilot.Session,RemoteControllerId=SelectedRemoteId,ShipConnectorId=(dockConnector.SelectedItem as DockConnectorInfo)?.Id??0};pendingDockSave=c.Id;Send(c);
  }
  /// <summary>
  /// Writes the command file, or stores the command in test mode, then starts the acknowledgement
  /// timer that Render uses for its pending note. If the write throws, the pending id and time are
  /// left as they were and the error message is shown instead.
  /// </summary>
  void Send(AutopilotCommand command)
  {
    try
    {
      if(!test)Files.Write(Files.AutopilotPath,command);else testCommand=command;
      pendingId=command.Id;pendingAt=DateTime.UtcNow;
      status.Text=command.Mode==AutopilotMode.Stop?"Отправлена команда остановки и включения гасителей.":"Команда отправлена, ожидание подтверждения…";
    }
    catch(Exception e){status.Text="Команда не отправлена: "+e.Message;}
  }
  /// <summary>
  /// Only stores the values; the next Render uses them to preselect the ship. saveRemote is not
  /// called here.
  /// </summary>
  internal void ConfigureRemoteController(string world, long id, Action<string, long> save) { rememberedRemoteWorld = world; rememberedRemote = id; saveRemote = save; }
  /// <summary>
  /// Sends SelectShip for the current pick, including 0 for the placeholder, so the plugin takes
  /// over or releases that ship before any flight. The session is recorded so RenderRemotes does
  /// not repeat the request. Nothing is sent while a run is active.
  /// </summary>
  void SelectRemote() { if (latest == null || DateTime.UtcNow - latest.Utc > TimeSpan.FromSeconds(5) || !latest.Autopilot.UnattendedSupported || latest.Autopilot.Active) return; Send(new AutopilotCommand { Mode = AutopilotMode.SelectShip, Session = latest.Autopilot.Session, RemoteControllerId = SelectedRemoteId }); remoteSelectionSession = latest.Autopilot.Session; }
  /// <summary>
  /// Rebuilds the ship list from a signature of world, session, wanted selection and each
  /// controller's id, name and availability. It never rebuilds while the dropdown is open.
  /// </summary>
  void RenderRemotes(AutopilotStatus state, bool stale)
  {
    // The remembered remote applies only in the world it was saved for. While a run is active the
    // plugin's own selected remote wins, so the list shows the ship actually being flown.
    long selected=rememberedRemoteWorld==latest.World?rememberedRemote:0;if(state.Active)selected=state.SelectedRemoteId;
    var signature=latest.World+"/"+state.Session+"/"+selected+"/"+string.Join("|",state.RemoteControllers.Select(r=>$"{r.Id}:{r.Name}:{r.Available}"));
    // A remembered remote that is no longer reported is appended as an unavailable entry and stays
    // selected. This keeps the choice from silently moving to another ship; VerifyAndCapture
    // checks this after clearing the list.
    if(!remoteController.DroppedDown&&!Equals(remoteController.Tag,signature)){renderingRemotes=true;remoteController.Items.Clear();remoteController.Items.Add(new RemoteControllerInfo {Name = "Текущий управляемый корабль (кабина / удалённое управление)"});foreach(var r in state.RemoteControllers)remoteController.Items.Add(r);if(selected!=0&&!state.RemoteControllers.Any(r=>r.Id==selected))remoteController.Items.Add(new RemoteControllerInfo{Id=selected,Name="Сохранённый блок",Available=false});remoteController.SelectedIndex=0;for(var i=1;i<remoteController.Items.Count;i++)if(((RemoteControllerInfo)remoteController.Items[i]).Id==selected)remoteController.SelectedIndex=i;remoteController.Tag=signature;renderingRemotes=false;}
    remoteController.Enabled=!stale&&!state.Active&&state.UnattendedSupported;remoteHelp.Text=SelectedRemoteId==0?"Управляйте кораблём из кабины или через блок УУ. WASD отключает автопилот.":"Можно оставаться персонажем. Остановка: СТОП или ручной перехват корабля. Движение персонажа не мешает.";
    // Resends the selection once after a new plugin session appears, for example after the game
    // restarts, because the plugin would not otherwise know which ship to take.
    if(!stale&&!state.Active&&state.UnattendedSupported&&remoteSelectionSession!=state.Session)SelectRemote();
  }
  /// <summary>
  /// mode holds the ten mode tiles whose SelectedIndex drives every visibility rule and
  /// StartFlight. The welding projector list starts hidden and is shown only for mode 7.
  /// </summary>
  readonly ModeTiles mode = new();readonly ComboBox asteroidSort = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 276 };readonly ComboBox weldProjector = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 600, DropDownWidth = 950, Visible = false };readonly Label weldingHelp = new() { Text = "Выберите проектор с чертежом. Нужен начальный блок, связанный с проектором. При нехватке компонентов сварщик вернётся к сохранённой базе, загрузится и продолжит. Если на базе нет нужного — будет ждать. Сохраните стыковку перед вылетом. СТОП отключает управление и сварщики.", AutoSize = true, Visible = false, MaximumSize = new(650, 0) };
  /// <summary>
  /// asteroid is the single-target picker for modes 0 and 3; route is the checkable list whose
  /// CheckedIds become a tour.
  /// </summary>
  readonly AsteroidTiles asteroid = new(false), route = new(true);
  readonly TextBox gps = new() { Width = 650, PlaceholderText = "GPS:Место посадки:X:Y:Z:" };
  readonly TextBox coordinateInput = new() { Width = 650, PlaceholderText = "GPS:Точка:X:Y:Z: или X; Y; Z" };
  readonly Label coordinateHelp = new() { Text = "Вставьте GPS или три координаты через точку с запятой: 1000; -200; 350. Точка задаёт положение кабины; остановка в пределах 1,5 м. Для посадки используйте отдельный режим.", AutoSize = true, MaximumSize = new(850, 0) };readonly SavedLandingView savedLanding,savedCoordinates;
  /// <summary>
  /// Minimum pass length in metres, 10–5000, default 500. It is editable only when whole-asteroid
  /// mining is chosen.
  /// </summary>
  readonly Label baseHelp = new() { Text = "Возврат с автоматической стыковкой. Один раз пристыкуйтесь к стационарной базе вручную и нажмите «Запомнить базу». База сохраняется на диске для этого корабля и кабины. Перед вылетом отстыкуйтесь вручную.", AutoSize = true, MaximumSize = new(850, 0) };readonly NumericUpDown miningDistance = new() { Minimum = 10, Maximum = 5000, Value = 500, Width = 90 };
  /// <summary>
  /// Drill feed speed, 0.1 m/s upward with one decimal, default 0.3.
  /// </summary>
  readonly NumericUpDown miningSpeed = new() { Minimum = .1M, Maximum = 100000, Value = .3M, DecimalPlaces = 1, Increment = .1M, Width = 80 };
  /// <summary>
  /// The return speed default of 0.3 matches the value StartFlight lets through on plugins without
  /// MiningAirTravelSupported. Vein mining is the default mining target.
  /// </summary>
  readonly NumericUpDown miningReturnSpeed = new() { Minimum = .1M, Maximum = 30, Value = .3M, DecimalPlaces = 1, Increment = .1M, Width = 90 };readonly CheckBox uncoveredMining = new() { Text = "Не перекрытые зоны", AutoSize = true };readonly RadioButton wholeAsteroid = new(){Text="Бурить весь астероид",AutoSize=true};readonly RadioButton veinsOnly=new(){Text="Бурить только жилы",AutoSize=true,Checked=true};Action<bool>? saveMiningTarget;string navigationOreFilter="";
  readonly FlowLayoutPanel miningOptions = new() { AutoSize = true, WrapContents = false }; readonly Label miningHelp = new() { Text = "Несколько проходов с возвратом по тоннелю и точной проверкой остатка. В режиме жил учитывается фильтр руды, в режиме астероида — вся порода. По умолчанию требуется полное перекрытие сечения бурами; галочка «Не перекрытые зоны» снимает эту проверку. При 95% груза — возврат. В режиме жил длина прохода выбирается автоматически. Минимальная длина задаётся для разбора всего астероида. Из стыковки с сохранённой базой корабль отсоединится и выйдет автоматически; шасси нужно освободить заранее.", AutoSize = true, MaximumSize = new(850, 0) };readonly Label flightHelp = new() { Text = "Корабль обходит загруженные препятствия и останавливается с отступом от астероида.", AutoSize = true, MaximumSize = new(850, 0) }, sunHelp = new() { Text = "Однократный разворот: нос к Солнцу, крен — по оси его движения. Солнце будет перемещаться по горизонтали кабины. Перед запуском остановите корабль и освободите место для вращения.", AutoSize = true, MaximumSize = new(850, 0) };
  /// <summary>
  /// connectorChoices maps each ship grid id to the connector the user picked on that ship.
  /// connectorGrid is the grid the list was last built for; the selection handler stores picks
  /// under that grid.
  /// </summary>
  readonly CheckBox autoDock = new() { Text = "После бурения вернуться и пристыковаться к базе", AutoSize = true };readonly Button rememberDock = new() { Text = "Запомнить базу (в стыковке)", AutoSize = true };readonly ComboBox dockConnector=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=270,DropDownWidth=600};readonly Dictionary<long,long> connectorChoices = new();Action<long,long>? saveConnectorChoice;bool renderingConnectors;long connectorGrid;void RenderDockConnectors(AutopilotStatus state, bool stale)
  {
    var choices = state.ShipConnectors ?? new();
    // Priority: the user's pick for this grid, then the plugin's saved connector, then the only
    // connector if there is exactly one. For example, grid 100 with pick 12 and connectors [11,
    // 12] selects 12. Grid 101 with no pick and two connectors stays on the placeholder.
    var selected=connectorChoices.TryGetValue(state.ShipGridId,out var chosen)?chosen:state.SavedShipConnectorId;if(selected==0&&choices.Count==1)selected=choices[0].Id;
    var signature=string.Join("|",choices.Select(c=>$"{c.Id}:{c.Name}:{c.State}"))+"/"+state.ShipGridId+"/"+selected;
    if(!Equals(dockConnector.Tag,signature)){renderingConnectors=true;dockConnector.BeginUpdate();dockConnector.Items.Clear();dockConnector.Items.Add(new DockConnectorInfo{Name="Выберите коннектор"});foreach(var c in choices)dockConnector.Items.Add(c);
      // A wanted connector that the ship no longer reports is kept as an "unavailable" entry
      // rather than replaced by another one. BeginUpdate and EndUpdate wrap the refill.
      if(selected!=0&&!choices.Any(c=>c.Id==selected))dockConnector.Items.Add(new DockConnectorInfo{Id=selected,Name="Недоступен на этом корабле"});dockConnector.SelectedIndex=0;for(var i=1;i<dockConnector.Items.Count;i++)if(((DockConnectorInfo)dockConnector.Items[i]).Id==selected)dockConnector.SelectedIndex=i;connectorGrid=state.ShipGridId;dockConnector.Tag=signature;dockConnector.EndUpdate();renderingConnectors=false;}
    // Connector choice is locked while a run is active, when data is stale, or when the plugin
    // cannot take a connector.
    dockConnector.Enabled=!stale&&!state.Active&&state.ConnectorSelectionSupported;
  }
  /// <summary>
  /// Id of the RecordDock command still waiting for acknowledgement; an empty string means none.
  /// </summary>
  readonly Label dockInfo = new() { AutoSize = true, MaximumSize = new(850, 0) };readonly FlowLayoutPanel dockOptions=new(){AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};string pendingDockSave="";
  /// <summary>
  /// Maximum flight speed in m/s, 1–100000, default 100.
  /// </summary>
  readonly NumericUpDown speed = new() { Minimum = 1, Maximum = 100000, Value = 100, Width = 90 };
  /// <summary>
  /// Departure thresholds in percent. The defaults of 15 and 85 are the values VerifyAndCapture
  /// expects in an unconfigured command.
  /// </summary>
  readonly NumericUpDown minimumBattery = new() { Minimum = 0, Maximum = 100, Value = 15, Width = 90 };
  readonly NumericUpDown minimumHydrogen = new() { Minimum = 0, Maximum = 100, Value = 85, Width = 90 };
  Action<double,double>? saveResourceSettings;
  Action<bool,bool>? saveMiningPreferences;
  /// <summary>
  /// Stand-off from the asteroid in metres, 50–5000, default 200.
  /// </summary>
  readonly NumericUpDown clearance = new() { Minimum = 50, Maximum = 5000, Value = 200, Width = 90 };
  readonly CheckBox fastTravel = new() { Text = "Быстрый полёт и спуск: расчёт разгона и торможения", AutoSize = true, Checked = true },
    atmospheric = new() { Text = "Автовключение атмосферных двигателей при появлении тяги", Checked = true, AutoSize = true };
  readonly Label status = new() { AutoSize = true, MaximumSize = new(850, 0) };
  readonly Label telemetry = new() { AutoSize = true }, targetLabel = new() { Text = "Астероид", AutoSize = true };
  readonly Button start = new() { Text = "Запустить", AutoSize = true };
  /// <summary>
  /// Null until the first Render. Every command path checks it, along with its Utc age, before
  /// reading plugin state.
  /// </summary>
  Snapshot? latest;
  readonly bool test;
  /// <summary>
  /// Last command captured in test mode in place of the file write; the Verify methods assert
  /// against it.
  /// </summary>
  AutopilotCommand? testCommand;
  /// <summary>
  /// Id and send time of the last command still waiting for the plugin's CommandId echo.
  /// </summary>
  string pendingId = "";
  DateTime pendingAt;
  /// <summary>
  /// rememberedFleet holds the checked follower remote ids and is only valid for fleetWorld.
  /// renderingFleet suppresses SaveFleet during programmatic changes. fleetPattern item order must
  /// match the FleetPattern enum, because indexes are cast to it.
  /// </summary>
  readonly CheckedListBox fleetShips=new(){CheckOnClick=true,Height=125,Width=650,BackColor=Color.FromArgb(25,35,49),ForeColor=Color.Gainsboro};readonly FlowLayoutPanel fleetPanel=new(){AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Visible=false};readonly Label fleetHelp=new(){AutoSize=true,MaximumSize=new(290,0),Visible=false};readonly Label jumpCoordinatesLabel=new(){Text="Координаты общего прыжка",AutoSize=true,Visible=false};readonly FlowLayoutPanel fleetSettings=new(){AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Visible=false};readonly ComboBox fleetPattern=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=240};readonly NumericUpDown fleetGap=new(){Minimum=10,Maximum=2000,Value=50,Width=100};HashSet<long> rememberedFleet=new();string fleetWorld="";bool renderingFleet;Action<string,List<long>,FleetPattern,double>? saveFleet;
  /// <summary>
  /// Called by the constructor with the targets panel and the settings page. The fleet list is
  /// inserted directly after targetLabel, and the jump label directly before coordinateInput.
  /// </summary>
  void BuildFleetUi(FlowLayoutPanel stack,FlowLayoutPanel settings)
  {
    fleetPanel.Controls.Add(fleetShips);stack.Controls.Add(fleetPanel);stack.Controls.SetChildIndex(fleetPanel,stack.Controls.IndexOf(targetLabel)+1);stack.Controls.Add(jumpCoordinatesLabel);stack.Controls.SetChildIndex(jumpCoordinatesLabel,stack.Controls.IndexOf(coordinateInput));
    fleetPattern.Items.AddRange(new object[]{"Клин","Линия","Колонна","Кольцо"});fleetPattern.SelectedIndex=0;fleetSettings.Controls.Add(new Label{Text="Форма боевого построения",AutoSize=true});fleetSettings.Controls.Add(fleetPattern);fleetSettings.Controls.Add(new Label{Text="Запас между корпусами, м",AutoSize=true});fleetSettings.Controls.Add(fleetGap);fleetSettings.Controls.Add(new Label{Text="До 16 ведомых. Интервал автоматически увеличивается с учётом габаритов. Ведущий остаётся под вашим управлением; СТОП освобождает управление ведомыми.",AutoSize=true,MaximumSize=new(290,0)});settings.Controls.Add(fleetSettings);settings.Controls.Add(fleetHelp);
    // ItemCheck fires before CheckedItems changes, so the new set is built from the current checks
    // and then the item's NewValue is applied. A change of remote re-renders the fleet so the new
    // leader drops out of the follower list.
    fleetShips.ItemCheck+=(_,e)=>{if(renderingFleet)return;var ids=fleetShips.CheckedItems.Cast<FleetShipInfo>().Select(s=>s.RemoteId).ToHashSet();var id=((FleetShipInfo)fleetShips.Items[e.Index]).RemoteId;if(e.NewValue==CheckState.Checked)ids.Add(id);else ids.Remove(id);rememberedFleet=ids;SaveFleet();};fleetPattern.SelectedIndexChanged+=(_,_)=>{if(!renderingFleet)SaveFleet();};fleetGap.ValueChanged+=(_,_)=>{if(!renderingFleet)SaveFleet();};stack.SizeChanged+=(_,_)=>{int width=Math.Max(260,stack.ClientSize.Width-28); fleetShips.Width=width;};remoteController.SelectedIndexChanged+=(_,_)=>{if(!renderingRemotes&&latest!=null)RenderFleet(latest.Autopilot,false);};
  }
  /// <summary>
  /// Sets the pattern and gap under renderingFleet so restoring them does not save straight back.
  /// An undefined pattern falls back to index 0, and the gap is clamped to the 10–2000 range of its
  /// box.
  /// </summary>
  internal void ConfigureFleet(string world,IEnumerable<long> members,FleetPattern pattern,double gap,Action<string,List<long>,FleetPattern,double>save){renderingFleet=true;fleetWorld=world;rememberedFleet=(members??Array.Empty<long>()).ToHashSet();fleetPattern.SelectedIndex=Enum.IsDefined(pattern)?(int)pattern:0;fleetGap.Value=(decimal)Math.Clamp(gap,10,2000);saveFleet=save;renderingFleet=false;}
  /// <summary>
  /// Stamps the current world on the selection and passes the member ids sorted. A failing save is
  /// reported in status rather than thrown out of the UI event.
  /// </summary>
  void SaveFleet(){if(latest==null)return;fleetWorld=latest.World;try{saveFleet?.Invoke(fleetWorld,rememberedFleet.OrderBy(x=>x).ToList(),(FleetPattern)fleetPattern.SelectedIndex,(double)fleetGap.Value);}catch(Exception e){status.Text="Не удалось сохранить группу: "+e.Message;}}
  /// <summary>
  /// Lists every fleet ship except the leader's grid and rebuilds only when ids, names or drive
  /// charges change. It keeps the scroll position, and restores checks only when the saved fleet
  /// belongs to the current world.
  /// </summary>
  void RenderFleet(AutopilotStatus state, bool stale)
  {
    if(mode.SelectedIndex==8)remoteHelp.Text="Выберите главный корабль. Управляйте им сами; плагин управляет отмеченными ведомыми.";if(mode.SelectedIndex==9)remoteHelp.Text="Выберите главный корабль группы. Плагин переключает УУ и запускает прыжки по очереди.";
    // Falls back to the plugin's ship grid when nothing or the current-ship placeholder (grid 0) is
    // selected in the remote list.
    var leaderGrid=(remoteController.SelectedItem as RemoteControllerInfo)?.GridId is {} pickedGrid&&pickedGrid!=0?pickedGrid:state.ShipGridId;
    var ships=state.FleetShips.Where(s=>s.GridId!=leaderGrid).ToArray();var signature=string.Join("|",ships.Select(s=>$"{s.RemoteId}:{s.Name}:{s.ChargedDrives}:{s.JumpDrives}"));
    if(!Equals(fleetShips.Tag,signature)){var scroll=fleetShips.TopIndex;renderingFleet=true;fleetShips.Items.Clear();foreach(var s in ships)fleetShips.Items.Add(s,fleetWorld==latest?.World&&rememberedFleet.Contains(s.RemoteId));if(scroll>=0&&scroll<fleetShips.Items.Count)fleetShips.TopIndex=scroll;fleetShips.Tag=signature;renderingFleet=false;}
    fleetShips.Enabled=fleetPattern.Enabled=fleetGap.Enabled=!stale&&!state.Active;
    // In group jump mode, missing remote jump support is reported before general fleet support;
    // otherwise the help text describes the current fleet mode.
    if(mode.SelectedIndex==9&&!state.RemoteFleetJumpSupported)fleetHelp.Text="Для удалённых прыжков отдельных гридов обновите плагин и перезапустите игру через Pulsar.";else fleetHelp.Text=!state.FleetSupported?"Для группового управления обновите плагин и перезапустите игру через Pulsar.":mode.SelectedIndex==9?"Отметьте корабли сопровождения и задайте GPS. Каждый отдельный грид прыгает своим двигателем; корабль без двигателя — в сцепке с носителем. Плагин по очереди берёт УУ, ждёт подтверждения прыжка и запускает следующий грид. Нужны антенны и права на управление. Прибытие сохраняет исходные смещения группы, с поправками игры. СТОП прекращает очередь; выполненные прыжки не отменяются.":"Отметьте ведомых с удалённым управлением. Они займут места и будут следовать за выбранным главным кораблём. Управляйте ведущим сами. Для сбора строя снизьте скорость ведущего.";
    // Shows the leader's charged and total jump drives and its range, converted from metres to km.
    if(mode.SelectedIndex==9&&state.FleetSupported){var selected=state.FleetShips.FirstOrDefault(s=>s.GridId==leaderGrid);if(selected!=null)fleetHelp.Text+=$"\n\nНа выбранном корабле заряжено: {selected.ChargedDrives} / {selected.JumpDrives}\nДоступная дальность: {selected.JumpRange/1000:N1} км. Игра может сместить точку прибытия к свободному месту.";}
  }
  /// <summary>
  /// Fills the fleet part of the command and returns false, with a status message, when the plugin
  /// lacks support, fewer than 1 or more than 16 followers are checked, or a group jump has no
  /// parseable destination.
  /// </summary>
  bool FleetCommand(AutopilotCommand c)
  {
    if(!latest.Autopilot.FleetSupported){status.Text="Для групповых режимов нужен обновлённый плагин.";return false;}if(mode.SelectedIndex==9&&!latest.Autopilot.RemoteFleetJumpSupported){status.Text="Нужен новый плагин для удалённых прыжков отдельных гридов.";return false;}
    c.FleetMembers=fleetShips.CheckedItems.Cast<FleetShipInfo>().Select(s=>s.RemoteId).ToList();if(c.FleetMembers.Count<1||c.FleetMembers.Count>16){status.Text="Отметьте от 1 до "+16+" участников группы.";return false;}c.FleetPattern=(FleetPattern)fleetPattern.SelectedIndex;c.FleetGap=(double)fleetGap.Value;c.Mode=mode.SelectedIndex==8?AutopilotMode.Formation:AutopilotMode.GroupJump;if(c.Mode==AutopilotMode.GroupJump&&!NavigationRules.TryCoordinates(coordinateInput.Text,out c.X,out c.Y,out c.Z)){status.Text="Введите GPS или координаты назначения группы.";return false;}return true;
  }
  /// <summary>
  /// Runs at the end of the mode handler, so for modes 8 and 9 its settings override the general
  /// rules. Formation reuses targetLabel for the follower list; group jump also reuses
  /// coordinateInput as the destination while hiding the saved-place and flight options.
  /// </summary>
  void FleetVisibility()
  {
    bool fleet=mode.SelectedIndex>=8;fleetPanel.Visible=fleetHelp.Visible=fleet;fleetSettings.Visible=mode.SelectedIndex==8;jumpCoordinatesLabel.Visible=mode.SelectedIndex==9;if(!fleet)return;targetLabel.Visible=true;targetLabel.Text=mode.SelectedIndex==8?"Ведомые корабли":"Корабли общей прыжковой группы";coordinateInput.Visible=mode.SelectedIndex==9;coordinateHelp.Visible=savedCoordinates.Visible=flightHelp.Visible=fastTravel.Visible=atmospheric.Visible=false;if(latest!=null)RenderFleet(latest.Autopilot,false);
  }
  /// <summary>
  /// Drives the fleet modes against a made-up snapshot: leader remote 901 on grid 900, plus two
  /// other ships. It checks the formation command, saving of the settings, XML round trips, the
  /// group jump command, the switch from formation to jump, and stale locking, and saves
  /// screenshots. Any mismatch throws.
  /// </summary>
  internal void VerifyFleetAndCapture(string folder)
  {
    var snapshot=new Snapshot{World="Fleet world",Autopilot=new AutopilotStatus{Supported=true,UnattendedSupported=true,DepartureResourcesSupported=true,FleetSupported=true,RemoteFleetJumpSupported=true,Session="fleet-session",SelectedRemoteId=901,ShipGridId=900,State="Боевое построение • готово к сбору группы"}};
    snapshot.Autopilot.RemoteControllers.AddRange(new[]{new RemoteControllerInfo{Id=901,GridId=900,Name="Главный корабль"},new RemoteControllerInfo{Id=902,GridId=910,Name="Эскорт"},new RemoteControllerInfo{Id=903,GridId=920,Name="Прыжковый корабль"}});snapshot.Autopilot.FleetShips.AddRange(new[]{new FleetShipInfo{RemoteId=901,GridId=900,Name="Главный корабль"},new FleetShipInfo{RemoteId=902,GridId=910,Name="Эскорт"},new FleetShipInfo{RemoteId=903,GridId=920,Name="Прыжковый корабль",JumpDrives=2,ChargedDrives=2}});ConfigureRemoteController(snapshot.World,901,null);
    var prefs=new Settings();ConfigureFleet(snapshot.World,new[]{902L},FleetPattern.Wedge,75,(world,ids,pattern,gap)=>{prefs.FleetWorld=world;prefs.FleetMembers=ids;prefs.FleetPattern=pattern;prefs.FleetGap=gap;});Render(snapshot,false);mode.SelectedIndex=8;StartFlight();
    // With grid 900 excluded, the list is 902 then 903, so index 1 is 903. Checking it and
    // choosing Column must have gone through SaveFleet, leaving two members in prefs.
    if(testCommand.Mode!=AutopilotMode.Formation||testCommand.RemoteControllerId!=901||testCommand.FleetMembers.Count!=1||testCommand.FleetMembers[0]!=902||testCommand.FleetGap!=75)throw new Exception("Formation command lost leader, followers or spacing");fleetShips.SetItemChecked(1,true);fleetPattern.SelectedIndex=2;if(prefs.FleetMembers.Count!=2||prefs.FleetPattern!=FleetPattern.Column)throw new Exception("Fleet selection/settings not saved");Files.Write(Path.Combine(folder,"fleet-settings.xml"),prefs);var read=Files.Read<Settings>(Path.Combine(folder,"fleet-settings.xml"));if(read.FleetMembers.Count!=2||read.FleetGap!=75)throw new Exception("Fleet settings XML failed");Render(snapshot,false);Application.DoEvents();using(var image=new Bitmap(Width,Height)){DrawToBitmap(image,ClientRectangle);image.Save(Path.Combine(folder,"formation-test.png"));}
    // Making 903 the leader rebuilds the list as 901 and 902, so checking everything gives the two
    // members the assertion expects.
    for(var i=0;i<remoteController.Items.Count;i++)if((remoteController.Items[i] as RemoteControllerInfo)?.Id==903)remoteController.SelectedIndex=i;snapshot.Autopilot.SelectedRemoteId=903;snapshot.Autopilot.ShipGridId=920;snapshot.Autopilot.State="Общий прыжок • выберите сцепленную группу";Render(snapshot,false);mode.SelectedIndex=9;coordinateInput.Text="GPS:Групповой прыжок:500000:12000:-8000:";for(var i=0;i<fleetShips.Items.Count;i++)fleetShips.SetItemChecked(i,true);StartFlight();
    if(testCommand.Mode!=AutopilotMode.GroupJump||testCommand.RemoteControllerId!=903||testCommand.FleetMembers.Count!=2||testCommand.X!=500000)throw new Exception("Group jump command lost carrier, group or GPS");Files.Write(Path.Combine(folder,"fleet-command.xml"),testCommand);var commandRead=Files.Read<AutopilotCommand>(Path.Combine(folder,"fleet-command.xml"));if(commandRead.Mode!=AutopilotMode.GroupJump||commandRead.FleetMembers.Count!=2)throw new Exception("Fleet command XML failed");Render(snapshot,false);Application.DoEvents();using(var image=new Bitmap(Width,Height)){DrawToBitmap(image,ClientRectangle);image.Save(Path.Combine(folder,"group-jump-test.png"));}
    // An active formation run with a remote-jump plugin must leave start enabled in group jump
    // mode, and stale data must disable it again.
    snapshot.Autopilot.Active=true;snapshot.Autopilot.Target="Боевое построение";Render(snapshot,false);if(!start.Enabled)throw new Exception("Cannot transition formation group directly to remote jump");
    snapshot.Autopilot.RemoteFleetJumpSupported=false;Render(snapshot,false);if(start.Enabled)throw new Exception("Old plugin allows active formation transition");
    snapshot.Autopilot.RemoteFleetJumpSupported=true;Render(snapshot,true);if(start.Enabled||fleetShips.Enabled)throw new Exception("Stale group controls enabled");
  }
  /// <summary>
  /// Runs only on a test-mode view. It round-trips the mining preferences through XML using fresh
  /// views, then exercises every mode, filtering, sorting, connector and remote handling, and ETA
  /// display, saving screenshots along the way.
  /// </summary>
  internal void VerifyAndCapture(string folder)
  {
    if(!test)throw new Exception("UI verification must use test mode");
    var preferencePath=Path.Combine(folder,"mining-preferences-test.xml");
    var preferences=new Settings();using(var view=new AutopilotView(true))
    {
      // Unchecking after the reload check must also be persisted, because the callback writes the
      // file again on every change.
      view.ConfigureMiningPreferences(false,false,(uncovered,dock)=>{preferences.MiningAllowUncovered=uncovered;preferences.MiningAutoDock=dock;Files.Write(preferencePath,preferences);});view.uncoveredMining.Checked=true;view.autoDock.Checked=true;
      view.ConfigureMiningTarget(true,veins=>{preferences.MiningVeinsOnly=veins;Files.Write(preferencePath,preferences);});view.wholeAsteroid.Checked=true;
      var back=Files.Read<Settings>(preferencePath);using(var restored=new AutopilotView(true)){restored.ConfigureMiningPreferences(back.MiningAllowUncovered,back.MiningAutoDock,null);restored.ConfigureMiningTarget(back.MiningVeinsOnly,null);if(!restored.wholeAsteroid.Checked||restored.veinsOnly.Checked)throw new Exception("Mining target selector not restored after reload");if(!restored.uncoveredMining.Checked||!restored.autoDock.Checked)throw new Exception("Mining checkboxes not restored after reload");}view.uncoveredMining.Checked=false;view.autoDock.Checked=false;back=Files.Read<Settings>(preferencePath);if(back.MiningAllowUncovered||back.MiningAutoDock)throw new Exception("Unchecked mining preferences not persisted");
    }

    var snapshot = new Snapshot { Autopilot = new AutopilotStatus { Supported = true,DepartureResourcesSupported=true, Session = "test-session", State = "Готов к полёту", Ship = "Корабль (тест)" } };
    snapshot.Asteroids.Add(new AsteroidInfo { Id = 1, Name = "Asteroid_01", DistanceMeters = 1000 });
    snapshot.Asteroids.Add(new AsteroidInfo { Id = 2, Name = "Asteroid_02", DistanceMeters = 2000 });
    // Checking a route tile and re-rendering must keep the tile checked and start enabled.
    Render(snapshot, false);mode.SelectedIndex=1;route.SetItemChecked(0,true);Render(snapshot,false);if(route.CheckedIds.Length!=1||!start.Enabled)throw new Exception("Autopilot route selection/state lost");
    snapshot.Ores.Add(new OreInfo{AsteroidId=1,Asteroid="Asteroid_01",Ore="Titanium",VolumeM3=12400,ScanLod=2});snapshot.Ores.Add(new OreInfo{AsteroidId=2,Asteroid="Asteroid_02",Ore="Iron",VolumeM3=56000,ScanLod=2});route.SetItemChecked(1,true);
    // A filtered-out asteroid must also drop out of the tour route. The test expects the
    // comma-separated filter "железо, Titanium" to match both asteroids through OreRules.
    Render(snapshot,false,"Titanium");if(asteroid.Count!=1||asteroid.Ids[0]!=1||route.Count!=1||route.CheckedIds.Length!=1)throw new Exception("Autopilot ore filter failed or hidden route retained");Render(snapshot,false,"Uranium");if(asteroid.Count!=0||route.CheckedIds.Length!=0)throw new Exception("No-match filter retained navigation targets");Render(snapshot,false,"железо, Titanium");if(asteroid.Count!=2)throw new Exception("Navigation multi-ore filter failed");Render(snapshot,false);
    // New telemetry must update the tile text, and a clicked selection must survive the next
    // Render.
    mode.SelectedIndex = 0;snapshot.Asteroids[0].DistanceMeters=840;snapshot.Ores[0].VolumeM3=13000;Render(snapshot,false);if(!asteroid.Controls[0].AccessibleName.Contains("840 м")||!asteroid.Controls[0].AccessibleName.Contains("Titanium")||!asteroid.Controls[0].AccessibleName.Contains("13"))throw new Exception("Asteroid tile telemetry did not update");((Button)asteroid.Controls[1]).PerformClick();Render(snapshot,false);StartFlight();if(testCommand?.AsteroidId!=2)throw new Exception("Clicked asteroid tile selection lost on telemetry refresh");((Button)asteroid.Controls[0]).PerformClick();StartFlight();
    if (testCommand?.Mode != AutopilotMode.Asteroid || testCommand.AsteroidId != 1) throw new Exception("Asteroid tile flight target missing");
    if(testCommand.MinimumBatteryPercent!=15||testCommand.MinimumHydrogenPercent!=85)throw new Exception("Default resource thresholds not transmitted");minimumBattery.Value=25;minimumHydrogen.Value=90;StartFlight();if(testCommand.MinimumBatteryPercent!=25||testCommand.MinimumHydrogenPercent!=90)throw new Exception("Configured resource thresholds not transmitted");minimumBattery.Value=15;minimumHydrogen.Value=85;
    // Sorting by volume must reorder without changing the selection, and must re-sort when a later
    // scan changes the volumes.
    asteroidSort.SelectedIndex=1;if(!asteroid.Ids.SequenceEqual(new long[]{2,1})||asteroid.SelectedId!=1)throw new Exception("Volume sorting changed selection or did not put the richest asteroid first");snapshot.Ores[0].VolumeM3=60000;Render(snapshot,false);if(asteroid.Ids[0]!=1)throw new Exception("Resource volume order did not refresh after scan update");snapshot.Ores[0].VolumeM3=13000;
    asteroidSort.SelectedIndex=2;if(!asteroid.Ids.SequenceEqual(new long[]{1,2}))throw new Exception("Asteroid name ordering failed");asteroidSort.SelectedIndex=3;if(!asteroid.Ids.SequenceEqual(snapshot.Ores.OrderBy(o=>OreRules.Name(o.Ore),StringComparer.CurrentCultureIgnoreCase).Select(o=>o.AsteroidId)))throw new Exception("Localized resource name ordering failed");asteroidSort.SelectedIndex=0;Render(snapshot,false);using(var image=new Bitmap(Width,Height)){DrawToBitmap(image,new(Point.Empty,image.Size));image.Save(Path.Combine(folder,"asteroid-tiles-test.png"));}
    mode.SelectedIndex = 1; route.SetItemChecked(0, true); route.SetItemChecked(1, true);Render(snapshot, false);StartFlight();
    // Stale data must disable start; the landing command is detected through pendingId.
    if (testCommand?.Mode != AutopilotMode.Tour || !testCommand.Route.SequenceEqual(new long[]{1,2})) throw new Exception("Asteroid tile tour targets lost");Render(snapshot, true);if(start.Enabled)throw new Exception("Stale autopilot launch enabled");Render(snapshot,false);mode.SelectedIndex=2;var landing=Path.Combine(folder,"landing-places-test.xml");if(File.Exists(landing))File.Delete(landing);using(var saved=new SavedLandingView(gps,()=>"Тестовый мир",landing,false))saved.VerifyPersistence();gps.Text="GPS:Посадочная площадка:123.5:456:789:";StartFlight();if(pendingId=="")throw new Exception("Landing command missing");if(!test)throw new Exception("UI verification must use test mode");
    snapshot.Autopilot.MiningSupported=snapshot.Autopilot.MultiPassMiningSupported=true;Render(snapshot,false);mode.SelectedIndex=3; StartFlight();
    if (testCommand?.Mode != AutopilotMode.Mining || testCommand.AsteroidId != 1 || testCommand.MiningSpeed != .3 || testCommand.MiningDistance != 500) throw new Exception("Mining command parameters missing");
    miningSpeed.Value=10;StartFlight();if(testCommand.MiningSpeed!=10)throw new Exception("Mining feed above 1 m/s cannot be entered or transmitted");miningSpeed.Value=.3M;
    snapshot.Autopilot.ShipGridId=100;snapshot.Autopilot.ConnectorSelectionSupported=true;snapshot.Autopilot.ShipConnectors=new(){new DockConnectorInfo{Id=11,Name="Коннектор"},new DockConnectorInfo{Id=12,Name="Коннектор"}};ConfigureDockConnectors(new[]{new DockConnectorChoice{ShipGridId=100,ConnectorId=12}},null);Render(snapshot,false);StartFlight();
    // A pick must survive list reordering, must remain as an unavailable entry when its connector
    // disappears, and must not carry over to another grid.
    if(testCommand.ShipConnectorId!=12)throw new Exception("Saved connector choice not sent with flight command");snapshot.Autopilot.ShipConnectors.Reverse();Render(snapshot,false);if((dockConnector.SelectedItem as DockConnectorInfo)?.Id!=12)throw new Exception("Connector choice changed after list reorder");snapshot.Autopilot.ShipConnectors.RemoveAll(c=>c.Id==12);Render(snapshot,false);if((dockConnector.SelectedItem as DockConnectorInfo)?.Id!=12)throw new Exception("Removed connector was silently replaced by another connector");snapshot.Autopilot.ShipGridId=101;snapshot.Autopilot.ShipConnectors=new(){new DockConnectorInfo{Id=21},new DockConnectorInfo{Id=22}};Render(snapshot,false);if((dockConnector.SelectedItem as DockConnectorInfo)?.Id is not 0)throw new Exception("Connector from another ship was selected automatically");snapshot.Autopilot.ShipGridId=0;snapshot.Autopilot.ShipConnectors.Clear();ConfigureDockConnectors(Array.Empty<DockConnectorChoice>(),null);Render(snapshot,false);
    Render(snapshot,false,"Titanium");StartFlight();if(testCommand.MiningTarget!=MiningTargetMode.Veins||testCommand.MiningOreFilter!="Titanium")throw new Exception("Vein mode must carry the selected ore filter");wholeAsteroid.Checked=true;StartFlight();if(testCommand.MiningTarget!=MiningTargetMode.WholeAsteroid)throw new Exception("Whole asteroid selector not transmitted");veinsOnly.Checked=true;Render(snapshot,false);
    // Auto-dock must be allowed with no saved dock when the plugin can save the base
    // automatically.
    snapshot.Autopilot.DockingSupported=true;snapshot.Autopilot.AutomaticDockSaveSupported=true;snapshot.Autopilot.DockSaved=false;autoDock.Checked=true;Render(snapshot,false);StartFlight();if(testCommand?.Mode!=AutopilotMode.Mining||!testCommand.DockAfterMining)throw new Exception("Automatic base capture launch blocked by absent old profile");autoDock.Checked=false;
    if(testCommand.AllowUncoveredMining)throw new Exception("Incomplete drill coverage must be opt-in");snapshot.Autopilot.UncoveredMiningSupported=true;uncoveredMining.Checked=true;Render(snapshot,false);StartFlight();if(testCommand?.Mode!=AutopilotMode.Mining||!testCommand.AllowUncoveredMining)throw new Exception("Uncovered mining checkbox not transmitted");uncoveredMining.Checked=false;StartFlight();if(testCommand.AllowUncoveredMining)throw new Exception("Uncovered mining option cannot be disabled");
    snapshot.Autopilot.MiningAirTravelSupported=true;miningReturnSpeed.Value=5;Render(snapshot,false);StartFlight();if(testCommand.MiningReturnSpeed!=5)throw new Exception("Mining return speed not transmitted");miningReturnSpeed.Value=.3M;
    snapshot.Autopilot.SunSupported = true; Render(snapshot, false); mode.SelectedIndex = 4; StartFlight();
    // A confirmed RecordDock must tick auto-dock. Coordinates are parsed both from plain "X; Y; Z"
    // text and from GPS strings.
    if (testCommand?.Mode != AutopilotMode.Sun) throw new Exception("Sun command missing");snapshot.Autopilot.DockingSupported=true;Render(snapshot,false);mode.SelectedIndex=3;SaveDock();if(testCommand?.Mode!=AutopilotMode.RecordDock||testCommand.Session!="test-session")throw new Exception("Dock capture command missing");snapshot.Autopilot.CommandId=testCommand.Id;snapshot.Autopilot.DockRecordId=testCommand.Id;snapshot.Autopilot.DockSaved=true;snapshot.Autopilot.DockName="База / Коннектор (тест)";Render(snapshot,false);if(!autoDock.Checked)throw new Exception("Dock capture acknowledgement did not enable mining return");StartFlight();if(testCommand?.Mode!=AutopilotMode.Mining||!testCommand.DockAfterMining)throw new Exception("Mining docking command missing");using(var image=new Bitmap(Width,Height)){DrawToBitmap(image,new(Point.Empty,image.Size));image.Save(Path.Combine(folder,"mining-docking-test.png"));}mode.SelectedIndex=4;snapshot.Autopilot.CoordinatesSupported=true;Render(snapshot,false);mode.SelectedIndex=5;coordinateInput.Text="1000; -200; 350";StartFlight();if(testCommand?.Mode!=AutopilotMode.Coordinates||testCommand.X!=1000||testCommand.Y!=-200||testCommand.Z!=350)throw new Exception("Manual coordinate command missing");coordinateInput.Text="GPS:Точка:10.5:-20:30:";StartFlight();if(testCommand?.Mode!=AutopilotMode.Coordinates||testCommand.X!=10.5||testCommand.Y!=-20||testCommand.Z!=30)throw new Exception("GPS coordinate command missing");var coordinateSaves=Path.Combine(folder,"coordinate-places-test.xml");if(File.Exists(coordinateSaves))File.Delete(coordinateSaves);using(var saved=new SavedLandingView(coordinateInput,()=>"Тестовый мир",coordinateSaves,true))saved.VerifyPersistence();snapshot.Autopilot.ReturnBaseSupported=true;Render(snapshot,false);mode.SelectedIndex=6;StartFlight();if(testCommand?.Mode!=AutopilotMode.ReturnBase||testCommand.Session!="test-session")throw new Exception("Return to base command missing");using(var image=new Bitmap(Width,Height)){DrawToBitmap(image,new(Point.Empty,image.Size));image.Save(Path.Combine(folder,"return-base-test.png"));}
    snapshot.Autopilot.WeldingSupported=true;snapshot.Autopilot.WeldingProjectors=new()
    {
      new(){Id=710,Name="База / Проектор",Remaining=80,Total=100},
      new(){Id=711,Name="Второй проектор",Remaining=10,Total=20}
    };Render(snapshot,false);mode.SelectedIndex=7;weldProjector.SelectedIndex=1;StartFlight();if(testCommand?.Mode!=AutopilotMode.Welding||testCommand.WeldProjectorId!=711)throw new Exception("Welding projector selection not sent");
    // The welding projector selection must follow its id when the list order changes.
    snapshot.Autopilot.WeldingProjectors.Reverse();Render(snapshot,false);if((weldProjector.SelectedItem as WeldingProjectorInfo)?.Id!=711)throw new Exception("Welding projector changed after refresh");
    // On the first render with unattended support, the remembered remote 901 is restored and
    // SelectShip is sent automatically.
    snapshot.Autopilot.UnattendedSupported=true;snapshot.Autopilot.RemoteControllers=new(){new(){Id=901,GridId=100,Name="Assembler 1 / УУ"},new(){Id=902,GridId=101,Name="Другой корабль / УУ"}};ConfigureRemoteController(snapshot.World,901,null);Render(snapshot,false);if(SelectedRemoteId!=901||(testCommand?.Mode!=AutopilotMode.SelectShip||testCommand.RemoteControllerId!=901))throw new Exception("Saved independent ship selection not restored");
    snapshot.Autopilot.SelectedRemoteId=901;snapshot.Autopilot.ShipGridId=100;Render(snapshot,false);StartFlight();if(testCommand?.Mode!=AutopilotMode.Welding||testCommand.RemoteControllerId!=901||testCommand.WeldProjectorId!=711)throw new Exception("Independent welding command lost ship or projector");
    snapshot.Autopilot.RemoteControllers.Reverse();Render(snapshot,false);if(SelectedRemoteId!=901)throw new Exception("Remote selection changed after reorder");
    snapshot.Autopilot.RemoteControllers.Clear();Render(snapshot,false);if(SelectedRemoteId!=901||((RemoteControllerInfo)remoteController.SelectedItem).Available)throw new Exception("Missing remote silently switched to another ship");
    // A remote choice must not appear in another world, and must return when the original world
    // comes back.
    snapshot.Autopilot.RemoteControllers=new(){new(){Id=901,GridId=100,Name="Assembler 1 / УУ"}};Render(snapshot,false);var other=snapshot.World;snapshot.World="Другой мир";Render(snapshot,false);if(SelectedRemoteId!=0)throw new Exception("Remote choice leaked into another world");snapshot.World=other;Render(snapshot,false);if(SelectedRemoteId!=901)throw new Exception("Remote choice lost after world change");
    var remotePath=Path.Combine(folder,"remote-settings-test.xml");Files.Write(remotePath,new Settings{RemoteControllerWorld=snapshot.World,RemoteControllerId=901});var remoteRead=Files.Read<Settings>(remotePath);if(remoteRead.RemoteControllerWorld!=snapshot.World||remoteRead.RemoteControllerId!=901)throw new Exception("Remote selection persistence failed");
    Files.Write(Path.Combine(folder,"remote-command-test.xml"),testCommand);if(Files.Read<AutopilotCommand>(Path.Combine(folder,"remote-command-test.xml")).RemoteControllerId!=901)throw new Exception("Remote command serialization failed");
    Application.DoEvents();using(var image=new Bitmap(Width,Height)){DrawToBitmap(image,new(Point.Empty,image.Size));image.Save(Path.Combine(folder,"welding-test.png"));}
    mode.SelectedIndex = 5;
    // 45751 s must show as 12 h 42 min in both status and telemetry, and an estimate of -1 must
    // show as unavailable rather than as zero.
    snapshot.Autopilot.Active=true;snapshot.Autopilot.CoordinatesEtaSupported=true;snapshot.Autopilot.EstimatedArrivalSeconds=45751;Render(snapshot,false);if(!status.Text.Contains("До прибытия: ≈ 12 ч 42 мин")||!telemetry.Text.Contains("До прибытия:"))throw new Exception("Coordinate ETA not displayed in compact and detailed information");snapshot.Autopilot.EstimatedArrivalSeconds=-1;Render(snapshot,false);if(!status.Text.Contains("расчёт недоступен"))throw new Exception("Blocked coordinate ETA should not show zero arrival time");snapshot.Autopilot.EstimatedArrivalSeconds=45751;Render(snapshot,false);
    using var bitmap = new Bitmap(Width, Height);DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
    bitmap.Save(Path.Combine(folder, "autopilot-test.png"));
  }
}
