  /*
   * Draws a round HUD map centred on the player's car and keeps it current every frame. Show opens
   * the layout, hides template and oversized controls, picks map data for the current parking lot
   * or the city, wires the zoom and rotate buttons, then builds the disc graphic and a blip layer
   * that share one centre point. LateUpdate gives the disc the player's texture UV, zoom radius
   * and rotation, then places blips for the chase target, remote cars and mission markers through
   * Place, which applies that same rotation. Remote-car and mission blips are pooled by slot and
   * rebuilt only when their icon kind changes. Hide closes the view and drops the references,
   * after which LateUpdate does nothing.
   */
  namespace DriftCity.Game
{
  using System.Collections.Generic;
  using UnityEngine;
  using UnityEngine.UI;
  using UnityEngine.InputSystem;
  using DriftCity.Core;
  using DriftCity.Net;
  using DriftCity.UI;

  //HUD minimap: a round map disc centred on the player's car, with an arrow for
  //the player and blips for other cars and mission markers.
  public sealed class Minimap : MonoBehaviour
  {
    /// <summary>
    /// Index into CityMapInfo.Zoom, kept within 0..Length-1 by ZoomIn and ZoomOut; Show replaces it
    /// with the map's DefaultZoom, or 1 when there is no map.
    /// </summary>
    public int  ZoomIndex = 1;
    /// <summary>
    /// Show overwrites this and ShowOtherUsers from GameOptions, so values set beforehand do not
    /// survive it.
    /// </summary>
    public bool Rotate;
    public bool ShowOtherUsers = true;

    NuiView          view;
    GameFlow         flow;
    MinimapDisc      disc;
    RectTransform    blips, arrow;
    RectTransform    huvBlip;                   //chase HUV blip
    /// <summary>
    /// Slot i holds the i-th remote car shown this frame; the blip's name ("Party" or "Player")
    /// records which icon it was built with.
    /// </summary>
    readonly List<RectTransform> others = new List<RectTransform>();  //remote players / party members
    readonly List<RectTransform> missionBlips = new List<RectTransform>();  //active mission objectives, refreshed each frame
    /// <summary>
    /// LateUpdate compares this with the current lot's image to detect a lot change; it is null
    /// when the map is the city.
    /// </summary>
    string           lotImage;                  //image of the drawn map - re-read when the lot changes
    TrafficCar       huvCar;
    /// <summary>
    /// The chase huvCar was searched for; when ChaseMission.Active differs from it, a new search
    /// runs.
    /// </summary>
    ChaseMission     huvFor;

    public CityMapInfo Map { get; private set; }
    public MinimapDisc Disc => disc;
    public RectTransform Arrow => arrow;

    public void Show( GameFlow owner )
    {
      flow = owner;
      UiManager ui = UiManager.Instance;
      // If no view opens, nothing is built, and LateUpdate returns at once because view and disc
      // are both null.
      view = ui.Open( 190000 );
      if(!view) return;

      //--- hide the icon templates and the extra labels of the layout -----
      foreach(NuiControlView c in view.Controls)
      {
        // A null IdName becomes "" so the prefix, substring and suffix tests below cannot throw.
        string id = c.Data.IdName ?? "";
        if(id.StartsWith("ID_MINIMAP_ICON_") ||
           id.Contains("VIRTUAL_CHASING") || id.EndsWith("_KOR"))
          c.gameObject.SetActive( false );
      }
      view.SetVisible( "ID_MINIMAP_MASK", false );
      view.SetVisible( "ID_MINIMAP_BASE", true );
      //--- unnamed controls of 600 px or more would cover the screen ----------
      foreach(Transform t in view.GetComponentsInChildren<Transform>( true ))
      {
        // Passing true also visits inactive children, so hidden controls are checked too.
        if(!t.TryGetComponent<NuiControlView>( out var c )) continue;
        if(!string.IsNullOrEmpty( c.Data.IdName )) continue;
        NuiControl.TryVec2( c.Data.I("SZ1"), out float w, out float h );
        if(w >= 600f || h >= 600f) c.gameObject.SetActive( false );
      }
      // Inside a parking lot the lot's own map image is used; everywhere else the city's map is
      // used.
      ParkingLotStage lotSign = flow.InParkingLot ? ParkingLotStage.Current : null;
      lotImage = lotSign ? lotSign.MapImage : null;
      Map      = lotSign ? CityMapInfo.ForParkingImage( lotImage ) : CityMapInfo.ForCity( flow.City );
      ZoomIndex = Map != null ? Map.DefaultZoom : 1;
      ReadOptions();

      ui.On( "ID_MINIMAP_PLUS",             _ => ZoomIn() );
      ui.On( "ID_MINIMAP_MINUS",            _ => ZoomOut() );
      ui.On( "ID_MINIMAP_BUTTON_ENTIREMAP", _ => Menus.WorldMap() );
      ui.On( "ID_MINIMAP_BUTTON_MAPROT",    _ => SetRotate( true  ) );
      ui.On( "ID_MINIMAP_BUTTON_MAPFIX",    _ => SetRotate( false ) );
      // Called after the handlers are registered so the visible MAPROT/MAPFIX button matches the
      // option just read.
      SetRotate( Rotate );

      //--- the blip layer ------
      Canvas root = view.GetComponentInParent<Canvas>();
      // MinimapDisc writes its mask UVs into the second texture coordinate, and the root canvas
      // passes that channel to the shader only when TexCoord1 is enabled.
      if(root) root.rootCanvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1;

      NuiControlView baseCtl = view.Control("ID_MINIMAP_BASE");
      Transform      host = baseCtl ? baseCtl.transform : view.transform;
      // Centre of the base control in anchored coordinates, with y negative because it is measured
      // downward; a 280x280 base gives (140, -140). Without a base control, a fixed point is used.
      Vector2 centre = baseCtl
        ? new Vector2(((RectTransform)baseCtl.transform).sizeDelta.x/2f, -((RectTransform)baseCtl.transform).sizeDelta.y/2f)
        : new Vector2(140f, -620f);

      //--- the map disc ------
      RectTransform discRt = NuiView.NewRect("Minimap Disc", host);
      // Being the first sibling puts the disc behind the base control's other children.
      discRt.SetAsFirstSibling();
      discRt.pivot = new Vector2(0.5f, 0.5f);
      discRt.anchoredPosition = centre;
      // A 207 px disc has a radius of 103.5 px, so Place's 90 px edge threshold and 95 px rim both
      // lie inside it.
      discRt.sizeDelta = Vector2.one * 207f;
      discRt.gameObject.AddComponent<CanvasRenderer>();
      disc = discRt.gameObject.AddComponent<MinimapDisc>();
      disc.raycastTarget = false;

      disc.MapTexture = Map != null ? UiAssets.Texture( Map.Image ) : null;
      NuiControlView maskCtl = view.Control("ID_MINIMAP_MASK");
      disc.MaskTexture = maskCtl ? UiAssets.Texture( maskCtl.Data.I("I1_1") ) : null;
      disc.enabled = Map != null && disc.MapTexture;                            //no map -> nothing pretends to be the minimap

      //--- the player's arrow and the HUV blip ------
      blips = NuiView.NewRect("Minimap Icons", host);
      // The icon layer shares the disc's centre, so a blip at (0,0) sits on the player.
      blips.anchoredPosition = centre;
      arrow = MakeBlip( "ID_MINIMAP_ICON_MINE", "Me", new Color(1f, 0.85f, 0.1f) );
      huvBlip = MakeBlip( "ID_MINIMAP_ICON_HUV", "HUV", new Color(1f, 0.15f, 0.1f) );
      // Stays hidden until a chase beacon appears in LateUpdate.
      huvBlip.gameObject.SetActive( false );
    }

    public void Hide()
    {
      // The view is closed only while it and the UI manager still exist, but the references are
      // cleared either way.
      if(view && UiManager.Instance) UiManager.Instance.Close( view );
      view = null; disc = null; blips = arrow = huvBlip = null;
      others.Clear(); huvCar = null; huvFor = null;
    }

    public void ZoomIn()  { if(ZoomIndex > 0) ZoomIndex--; }
    public void ZoomOut() { if(ZoomIndex + 1 < CityMapInfo.Zoom.Length) ZoomIndex++; }

    public void SetRotate( bool on )
    {
      Rotate = on;
      if(!view) return;
      view.SetVisible( "ID_MINIMAP_BUTTON_MAPROT",  !on );                      //only one of each pair 'on' at a time
      view.SetVisible( "ID_MINIMAP_BUTTON_MAPFIX",  on  );
    }

    void ReadOptions()
    {
      Rotate           = GameOptions.RotateMinimap;
      ShowOtherUsers   = GameOptions.ShowAnotherUserInMinimap;
    }

    //A blip copies the image children of the layout's icon control; a coloured
    //dot stands in when the layout has none.
    RectTransform MakeBlip( string idName, string name, Color fallback )
    {
      // Requires view and blips, so it can only run after Show has created them.
      RectTransform r = NuiView.NewRect( name, blips );
      // Place fades blips through this CanvasGroup, and blocksRaycasts false keeps blips from
      // catching clicks.
      r.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
      NuiControlView body = view.Control( idName );
      bool drawn = false;
      if(body)
        foreach(Transform part in body.transform)
        {
          RawImage src = part.GetComponent<RawImage>();
          if(!src || !src.texture) continue;
          RectTransform c = NuiView.NewRect( part.name, r );
          RectTransform p = (RectTransform) part;
          // Copying each part's position and size keeps the layout's arrangement of the icon's
          // pieces.
          c.anchoredPosition = p.anchoredPosition;  c.sizeDelta = p.sizeDelta;
          RawImage ri = c.gameObject.AddComponent<RawImage>();
          ri.texture = src.texture;  ri.uvRect = src.uvRect;  ri.color = src.color; ri.raycastTarget = false;
          drawn = true;
        }
      // Used when the layout has no icon control, or none of its parts has a textured RawImage.
      if(!drawn)
      { RectTransform d = NuiView.NewRect("dot", r);  d.anchoredPosition = new Vector2(-4, 4);  d.sizeDelta = new Vector2(8, 8);
        Graphic g = d.gameObject.AddComponent<Image>();  g.color = fallback;  g.raycastTarget = false; }
      return r;
    }

    //heading about +Y, in radians: atan2(x, z) of the forward vector.
    static float Bearing( Transform t ) { Vector3 f = t.forward;  return Mathf.Atan2( f.x, f.z ); }

    void LateUpdate()
    {
      // This is the state before Show and after Hide.
      if(disc == null && view == null ) return;
      // If only one of the view or disc has been destroyed, Hide tears down the rest.
      if(!view || !disc) { Hide(); return; }
      if(!flow || !flow.PlayerCar || Map == null) return;

      ParkingLotStage lot = flow.InParkingLot ? ParkingLotStage.Current : null;
      // When the current lot's image differs from the one drawn, the map data and disc texture are
      // reloaded.
      if(lot && lot.MapImage != lotImage)
      {
        lotImage = lot.MapImage;
        Map = CityMapInfo.ForParkingImage( lotImage );
        disc.MapTexture = UiAssets.Texture( Map.Image );
      }

      // Keyboard.current is null when no keyboard is present, and then only the buttons zoom.
      var key = Keyboard.current;
      if(key != null)
      {
        if(key.numpadPlusKey.wasPressedThisFrame ) ZoomIn();
        if(key.numpadMinusKey.wasPressedThisFrame) ZoomOut();
      }

      Transform me  = flow.PlayerCar.transform;
      Vector3   ppos = me.position;
      float     theta = Bearing( me );
      //with Rotate the map turns under the car; otherwise the arrow turns over a fixed map.
      float     rot   = Rotate ? theta : 0f;
      // Set rebuilds the disc mesh only when one of these values has changed since the last frame.
      disc.Set( Map.TexUv( ppos ), Map.UvRadius( ZoomIndex ), Map.VRadiusScale, rot );

      arrow.anchoredPosition = Vector2.zero;
      // With Rotate, theta equals rot and the arrow points straight up. With a fixed map and the
      // car facing +X (theta = pi/2), z is -90 degrees, so the arrow turns clockwise to point
      // right.
      arrow.localEulerAngles = new Vector3( 0, 0, -(theta - rot) * Mathf.Rad2Deg );

      //--- chase HUV beacon ------
      ChaseMission cm = ChaseMission.Active;
      // The scene search by name runs only while a chase is active.
      GameObject beacon = cm ? GameObject.Find("HUV Beacon") : null;
      if(beacon)
      {
        // The whole-scene search for the HUV car runs once per chase. If none is found, the
        // blip is drawn without a heading.
        if(huvFor != cm) { huvFor = cm; huvCar = FindHuv(); }
        Place( huvBlip, beacon.transform.position, huvCar ? Bearing( huvCar.transform ) : (float?) null, ppos, rot );
        huvBlip.gameObject.SetActive( true );
      }
      else huvBlip.gameObject.SetActive( false );

      //--- remote players + party (OnlineSession.Remotes) ----------------------
      int shown = 0;
      OnlineSession s = OnlineSession.Instance;
      if(s && s.Remotes)
      {
        // Built once per frame from the session's party data and shared by every car in the loop.
        HashSet<string> party = PartyNames( s );
        foreach(RemoteCar rc in s.Remotes.All)
        {
          // Party members are always shown, and other drivers only when ShowOtherUsers is set; a
          // null DriverName counts as not in the party.
          if(!rc || (!(rc.DriverName != null && party.Contains( rc.DriverName )) && !ShowOtherUsers)) continue;
          RectTransform b = OtherBlip( shown++, rc.DriverName != null && party.Contains( rc.DriverName ) );
          Place( b, rc.transform.position, Bearing( rc.transform ), ppos, rot );
        }
      }
      // Slots not used this frame are hidden rather than destroyed, so they can be reused later.
      for(int i = shown; i < others.Count; i++) if(others[i]) others[i].gameObject.SetActive( false );

      //--- active mission objectives ---
      int missionsShown = 0;
      foreach(MissionMarkers.Marker m in MissionMarkers.All())
      {
        // Grows the pool by an empty slot, which the next test fills.
        if(missionsShown >= missionBlips.Count) missionBlips.Add( null );
        // A mission blip is named after its icon id, so a different id in this slot means it must
        // be rebuilt.
        if(!missionBlips[missionsShown] || missionBlips[missionsShown].name != m.Icon)
        { if(missionBlips[missionsShown]) Destroy( missionBlips[missionsShown].gameObject );      //the icon's kind changed
          missionBlips[missionsShown] = MakeBlip( m.Icon, m.Icon, new Color( 1f, 0.8f, 0.1f ) ); }
        missionBlips[missionsShown].gameObject.SetActive( true );
        // Mission markers get no heading, so their blips stay upright.
        Place( missionBlips[missionsShown++], m.Position, null, ppos, rot );
      }
      // Hidden, not destroyed, when fewer markers are active than last frame.
      for(int i = missionsShown; i < missionBlips.Count; i++) if(missionBlips[i]) missionBlips[i].gameObject.SetActive( false );
    }

    static HashSet<string> PartyNames( OnlineSession s )
    { var names = new HashSet<string>();                                        //JSON party.members[].name
      // Any other shape of Party data, such as a missing members list or entries without a string
      // name, just contributes no names.
      if(s.Party != null && s.Party.TryGetValue( "members", out object m ) && m is List<object> list)
        foreach(object o in list)
          if(o is Dictionary<string, object> d && d.TryGetValue( "name", out object n ) && n is string name)
            names.Add( name );
      return names; }

    RectTransform OtherBlip( int i, bool party )  //ICON_PLAYER (white) / ICON_PARTY (green), pooled per slot
    { string kind = party ? "Party" : "Player";
      // The blip is destroyed here and rebuilt below with the other icon.
      if(i < others.Count && others[i] && others[i].name != kind)               //the pool slot's icon kind changed
      { Destroy( others[i].gameObject );  others[i] = null; }
      if(i >= others.Count) others.Add( null );
      // The slot is null either because it was just added or because its old blip was destroyed.
      if(!others[i]) others[i] = MakeBlip( party ? "ID_MINIMAP_ICON_PARTY" : "ID_MINIMAP_ICON_PLAYER", kind,
                                           party ? new Color( 0.3f, 1f, 0.3f ) : Color.white );
      others[i].gameObject.SetActive( true );  return others[i]; }

    /// <summary>
    /// Returns the first TrafficCar whose name starts with "HUV ", in an unspecified scan order, or
    /// null if none.
    /// </summary>
    static TrafficCar FindHuv()
    { foreach(TrafficCar car in Object.FindObjectsByType<TrafficCar>( FindObjectsSortMode.None ))
        if(car && car.name.StartsWith( "HUV " )) return car;  return null; }

    //One blip: world offset from the player -> pixels, rotated with the map.
    //Beyond the disc it is clamped to the rim and faded.
    void Place( RectTransform blip, Vector3 world, float? otherBearing, Vector3 me, float theta )
    {
      // Pixels per world unit at the current zoom, with separate scales for world X and world Z.
      Vector2 per = Map.PixelsPerUnit( ZoomIndex );
      // World X maps to UI right and world Z maps to UI up, measured from the player.
      Vector2 o = new Vector2( (world.x - me.x) * per.x, (world.z - me.z) * per.y );

      if(theta != 0f)
      { float c = Mathf.Cos( theta ), s = Mathf.Sin( theta );
        // Rotates the offset counterclockwise by theta. With theta = pi/2, an offset of (10, 0)
        // becomes (0, 10), so a target east of a car facing east appears straight ahead.
        o = new Vector2( c*o.x - s*o.y, s*o.x + c*o.y ); }
      float r = o.magnitude;
      bool edge = r > 90f;
      // An offset of (120, 0) has r = 120 and is scaled by 95/120 to (95, 0), which puts it on the
      // rim.
      if(edge) o *= 95f / r;
      blip.anchoredPosition = o;
      // The heading is taken relative to the map rotation, the same way the player's arrow is.
      blip.localEulerAngles = new Vector3( 0, 0, otherBearing.HasValue ? -(otherBearing.Value - theta) * Mathf.Rad2Deg : 0f );
      CanvasGroup cg = blip.GetComponent<CanvasGroup>();
      // Blips pinned to the rim are drawn at one third opacity.
      if(cg) cg.alpha = edge ? 1f/3f : 1f;
    }
  }
}
