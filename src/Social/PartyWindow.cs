/*
 * Keeps the local view of the player's party and drives its HUD: a party bar, a member list, one
 * modal dialog at a time and a bonus panel. Server pushes enter through OnPush, which replaces the
 * member list in Apply or opens invite and request dialogs; button handlers registered in Hook
 * answer them with SocialNet requests. When offline, invites and kicks edit Members directly,
 * adding only names that SocialStore resolves. Every change ends in Refresh, which rebuilds the
 * bar and list from Members, and Tick closes leftover views and forwards the local drift combo
 * while in a party. The dialog, pendingFrom and Members fields are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Game;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Social
{
    /// <summary>
    /// 파티. 캡처의 8개 HUD(5899~5917: 하단 파티바, 왼쪽 멤버 패널, 초대/요청/수락/경고).
    /// 파티장은 방을 주관한다(나가는 사람도, 받는 사람도 서버 푸시) — 예전 단독 멤버 목록을 대체한다.
    /// 초과 경로 캡처로 닿은 ui_data.ini 화면들(HUD 파일 저마다 ui_data.ini에 잡혀 있다):
    ///   5899 파티바 · 5901 목록 · 5905 초대 생성 · 5906 초대 받음 · 5915 재요청 보냄 · 5916 요청 받음 · 5917 중복.
    /// </summary>
    public static class PartyWindow
    {
        /// <summary>
        /// View ids passed to UiManager.Open; Bar and List back the bar and list views, and the
        /// dialog ids are compared against the open dialog's Dialog.Id.
        /// </summary>
        public const int Bar = 2870000;
        public const int List = 2890000;
        public const int CreateDlg = 410000;
        public const int InviteDlg = 420000;
        public const int RequestDlg = 430000;
        public const int AcceptDlg = 440000;
        public const int RefusedDlg = 450000;
        /// <summary>
        /// Caps invites and sets how many list rows and kick buttons exist; row indices 0 to
        /// MaxMembers-1 map to Members entries in order.
        /// </summary>
        public const int MaxMembers = 4;
        public const int BonusDlg = 3870000;

        /// <summary>화면에 있는 파티 데이터(서버가 모르는 시작 상태에서는 혼자).</summary>
        public static string Name { get; private set; } = "";
        /// <summary>
        /// Row 0 is treated as the leader by IAmLeader, and the kick handlers index this list
        /// directly by row.
        /// </summary>
        public static readonly List<Member> Members = new List<Member>();
        public static bool ListShown { get; private set; } = true;

        /// <summary>
        /// Only one dialog is open at a time: every path that opens a dialog first closes whatever
        /// this field holds.
        /// </summary>
        static NuiView bar, list, dialog;
        /// <summary>
        /// Remembers which UiManager already has the button handlers, so that they are registered
        /// once per manager and registered again if the manager is replaced.
        /// </summary>
        static UiManager hooked;

        static string MyName => PlayerProfile.Current?.Name ?? "";

        static void Hook()
        {
            var m = UiManager.Instance;
            // Returns with no manager, or when this manager is already hooked, so handlers are not
            // added twice.
            if (!m || hooked == m) return;
            hooked = m;
            m.On("ID_PARTY_TOGGLELIST", _ => ToggleList());
            m.On("ID_PARTYLIST_TOGGLELIST", _ => ToggleList());          // 5901 바 닫기 단추
            m.On("ID_PARTYLIST_LEAVE", _ => Leave());                    // 파티 탈퇴
            for (int i = 1; i <= MaxMembers; i++)
            {
                // Copied into a per-iteration local so that each lambda keeps its own row;
                // capturing i would leave every handler seeing the loop's final value.
                int row = i - 1;
                // Button n kicks Members[n-1], so MEMBERBAN1 targets row 0, which KickRow always
                // rejects.
                m.On("ID_PARTYLIST_MEMBERBAN" + i, _ => KickRow(row));   // 추방 ("BAN"은 추방 뜻 공식 이름)
            }
            m.On("ID_PARTY_CREATE_BUTTON", _ => SendInvite());           // 5905 "초대하기"
            m.On("ID_PARTY_CREATE_CANCEL", _ => SocialUi.Close(ref dialog));
            m.On("ID_PARTY_INVITE_RECV_ACCEPT", _ => AnswerInvite(true));
            m.On("ID_PARTY_INVITE_RECV_CANCEL", _ => AnswerInvite(false));
            m.On("ID_PARTY_REQUEST_SEND_BUTTON", _ => SendRequest());    // 5915 "요청하기"
            m.On("ID_PARTY_REQUEST_SEND_CANCEL", _ => SocialUi.Close(ref dialog));
            m.On("ID_PARTY_ACCEPT_ACCEPT", _ => AnswerRequest(true));
            m.On("ID_PARTY_ACCEPT_CANCEL", _ => AnswerRequest(false));
            m.On("ID_PARTY_DUPLICATE_OK", _ => SocialUi.Close(ref dialog));
        }

        // === 초대 ===

        /// <summary>파티 카드에서 "초대하기" — 화면 5905를 대상 이름만 채워 연다.</summary>
        public static void Invite(string target)
        {
            if (string.IsNullOrWhiteSpace(target)) return;
            target = target.Trim();
            // Inviting yourself is ignored, with names compared case-insensitively.
            if (string.Equals(target, MyName, StringComparison.OrdinalIgnoreCase)) return;
            // The duplicate check runs only in a party; a solo player has just their own entry,
            // which the self check above already covers.
            if (InParty && Members.Any(m => string.Equals(m.Name, target, StringComparison.OrdinalIgnoreCase)))
            {
                Refused(SocialNet.T("10748", "Already in a party."));
                return;
            }
            // With four members the invite is refused before any dialog opens.
            if (Members.Count >= MaxMembers)
            {
                Refused(SocialNet.T("20219", "The party is full."));
                return;
            }
            var m = UiManager.Instance;
            if (!m) return;
            Hook();
            SocialUi.Close(ref dialog);
            dialog = m.Open(CreateDlg);
            SocialUi.CenterOnScreen(dialog);
            if (!dialog) return;
            SocialUi.SetInput(dialog, "ID_PARTY_CREATE_TARGETNAME", target);
            // A new party gets a default name that the user can edit; an existing party shows its
            // fixed name instead.
            SocialUi.SetInput(dialog, "ID_PARTY_CREATE_PARTYNAME", InParty ? Name : SocialNet.T("10395", "Party"));
            SocialUi.SetInput(dialog, "ID_PARTY_CREATE_MESSAGE", SocialNet.T("10396", "Join us!"));
            dialog.SetEnabled("ID_PARTY_CREATE_PARTYNAME", !InParty); // 이룬 뒤에는 이름이 고정
            var pin = dialog.Control("ID_PARTY_CREATE_PARTYNAME");
            // The raw input field is locked as well, not only the control, so the name cannot be
            // typed into after the party has formed.
            if (pin && pin.Input) pin.Input.interactable = !InParty;
            dialog.SetText("ID_PARTY_CREATE_TXT_PARTYNAME", InParty ? SocialNet.T("11268", "Party Name") : SocialNet.T("11266", "Please enter a party name."));
            dialog.SetText("ID_PARTY_CREATE_TXT_MESSAGE", "Message");
        }

        static void SendInvite()
        {
            if (!dialog) return;
            // All three inputs are read before Close, because they exist only while the dialog is
            // open.
            string target = dialog.GetInput("ID_PARTY_CREATE_TARGETNAME").Trim();
            string pname = dialog.GetInput("ID_PARTY_CREATE_PARTYNAME").Trim();
            string message = dialog.GetInput("ID_PARTY_CREATE_MESSAGE").Trim();
            // An empty party name leaves the dialog open so the user can fix it; target and
            // message may be empty.
            if (pname.Length == 0) { UiPopup.Message(SocialNet.T("10470", "Enter the name of Party."), null); return; } // 5905 경고 그대로
            SocialUi.Close(ref dialog);
            if (SocialNet.Online)
            {
                SocialNet.Request("party.invite", new Dictionary<string, object>
                {
                    ["name"] = target, ["party"] = pname, ["message"] = message,
                }, r =>
                {
                    if (MiniJson.B(r, "ok")) { ChatBox.System("Party invitation sent to " + target + "."); return; }
                    // When the server reports that the target can be asked through a request
                    // instead, the flow moves to the request dialog for the same target.
                    if (MiniJson.B(r, "canRequest")) OpenRequest(target);   // 이미 파티 — 요청으로 간다
                    else Refused(SocialNet.Err(r));
                });
                return;
            }
            // Offline, no request is sent; the invite is resolved locally.
            OfflineInvite(target, pname);
        }

        /// <summary>
        /// 오프라인 단독 섹터 — AI(과거 동일인) 가운데 온라인만 골라 "합류했다"는 시스템 문구로 채운다.
        /// 서버에는 한 명도 보내지 않는다. 시작 상태(혼자)에서도 섹터에 채팅할 상대가 필요하다.
        /// </summary>
        static void OfflineInvite(string target, string pname)
        {
            // A null result means the target is not available locally, and the invite is refused
            // with a message.
            string who = SocialStore.AiName(target);
            if (who == null) { Refused(target + " is not online."); return; }
            // Starting a party resets the list and puts the player first as leader, so IAmLeader
            // holds and row 0 cannot be kicked.
            if (!InParty) { Members.Clear(); Name = pname; Members.Add(Me(true)); }
            var info = SocialStore.AiInfo(who);
            Members.Add(new Member
            {
                Name = who, Level = info.level, Grade = info.rank, Avatar = info.racing,
                City = CitySession.Current ? CitySession.Current.City : info.city, Channel = 1,
            });
            ChatBox.System(SocialNet.T("10826", "%s has joined the party.", who));
            Refresh();
        }

        /// <summary>
        /// Builds the local player's row; Grade is the car grade plus one, so a car at grade 0
        /// shows as V1, and level and avatar default to 1 with no profile.
        /// </summary>
        static Member Me(bool leader)
        {
            var p = PlayerProfile.Current;
            return new Member
            {
                Name = MyName, Level = p != null ? p.Level : 1, Grade = (p?.Car?.Grade ?? 0) + 1,
                Avatar = p != null ? p.Avatar : 1, Leader = leader, Me = true,
                City = CitySession.Current ? CitySession.Current.City : null, Channel = 1,
            };
        }

        /// <summary>5915: 상대가 다른 파티 소속 → 재요청 창.</summary>
        static void OpenRequest(string target)
        {
            var m = UiManager.Instance;
            if (!m) return;
            Hook();
            SocialUi.Close(ref dialog);
            dialog = m.Open(RequestDlg);
            SocialUi.CenterOnScreen(dialog);
            if (!dialog) return;
            // Stored because the dialog's buttons carry no target; SendRequest reads it after the
            // dialog closes.
            pendingFrom = target;
            // 두 줄을 HUD가 보여 주는 자리에 박는다(5915).
            dialog.SetText("ID_PARTY_REQUEST_SEND_CURRSTATE", SocialNet.T("10416", "%s is already a member of another party.", target));
            dialog.SetText("ID_PARTY_REQUEST_SEND_TARGETMSG", SocialNet.T("10417", "Do you want to form a party with %s?", target));
        }

        /// <summary>
        /// Target of whichever invite, request or accept dialog is open; since opening a dialog
        /// closes the previous one, only the latest value matters.
        /// </summary>
        static string pendingFrom;

        static void SendRequest()
        {
            // Taken before Close so the callback still has the name after the dialog state is
            // cleared.
            string target = pendingFrom;
            SocialUi.Close(ref dialog);
            // This request is sent even when offline, unlike SendInvite, which checks
            // SocialNet.Online first.
            SocialNet.Request("party.request", new Dictionary<string, object> { ["name"] = target }, r =>
            {
                if (MiniJson.B(r, "ok")) ChatBox.System("Party request sent to " + target + "'s party leader.");
                else Refused(SocialNet.Err(r));
            });
        }

        // === 받는 쪽 ===

        /// <summary>화면 5906 — "XXX님의 YYY 파티에서 X님을 초대했습니다."</summary>
        public static void ShowInvite(string from, string party, string message)
        {
            var m = UiManager.Instance;
            if (!m) return;
            Hook();
            // While an invite is already on screen, a second invite is reported in chat only and
            // is not queued; the first stays open.
            if (dialog && dialog.Dialog.Id == InviteDlg)
            {
                ChatBox.System(from + " also invited you to a party (answer the open invite first)."); return;
            }
            // Any other open dialog, such as a request or warning, is replaced by the invite.
            SocialUi.Close(ref dialog);
            dialog = m.Open(InviteDlg);
            SocialUi.CenterOnScreen(dialog);
            if (!dialog) return;
            pendingFrom = from;
            dialog.SetText("ID_PARTY_INVITE_RECV_TEXT", SocialNet.T("10415", "%s of %s Party has requested for you to join the party.", from, party));
            dialog.SetText("ID_PARTY_INVITE_RECV_STATIC_MSG", SocialNet.T("10397", "From the Party Leader"));
            SocialUi.SetInput(dialog, "ID_PARTY_INVITE_RECV_LEADERMSG", message);
            SocialUi.ReadOnly(dialog, "ID_PARTY_INVITE_RECV_LEADERMSG");
            // The sound plays only when GameEffects.Sounds is set and the dialog actually opened.
            if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_CLICK_YES");
        }

        static void AnswerInvite(bool accept)
        {
            SocialUi.Close(ref dialog);
            // Offline, an answer only closes the dialog.
            if (!SocialNet.Online) return;
            // The request carries no inviter name and does not read pendingFrom, so both accept
            // and decline are sent without naming the party.
            SocialNet.Request(accept ? "party.accept" : "party.decline", null, r =>
            {
                if (!MiniJson.B(r, "ok")) UiPopup.Message(SocialNet.Err(r), null);
            });
        }

        /// <summary>화면 5916 — 파티장에게 들어온 합류 요청.</summary>
        static void ShowRequest(string from)
        {
            var m = UiManager.Instance;
            if (!m) return;
            Hook();
            SocialUi.Close(ref dialog);
            dialog = m.Open(AcceptDlg);
            SocialUi.CenterOnScreen(dialog);
            if (!dialog) return;
            pendingFrom = from;
            dialog.SetText("ID_PARTY_ACCEPT_TEXT", SocialNet.T("10524", "Allow %s to join the Party?", from));
        }

        static void AnswerRequest(bool accept)
        {
            // Read before Close, because the reply needs the requester's name after the dialog is
            // gone.
            string from = pendingFrom;
            SocialUi.Close(ref dialog);
            SocialNet.Request("party.answer", new Dictionary<string, object> { ["name"] = from, ["accept"] = accept },
                r => { if (!MiniJson.B(r, "ok")) UiPopup.Message(SocialNet.Err(r), null); });
        }

        /// <summary>
        /// Shows text in the warning dialog, and falls back to chat when there is no UI manager or
        /// the dialog fails to open, so the message is not lost.
        /// </summary>
        public static void Refused(string text)
        {
            var m = UiManager.Instance;
            if (!m) { ChatBox.System(text); return; }
            Hook();
            SocialUi.Close(ref dialog);
            dialog = m.Open(RefusedDlg);
            SocialUi.CenterOnScreen(dialog);
            if (dialog) dialog.SetText("ID_PARTY_DUPLICATE_TEXT", text);
            else ChatBox.System(text);
        }

        // === 파티 데이터 ===

        public static bool InParty => Members.Count > 1;
        /// <summary>
        /// Leadership is read from position, with row 0 being the player, not from the Leader flag.
        /// </summary>
        public static bool IAmLeader => Members.Count > 0 && Members[0].Me;

        public static void Leave()
        {
            if (!InParty) return;
            // Online, local state is not changed here; Members changes only when a later
            // party.update push reaches Apply.
            if (SocialNet.Online) { SocialNet.Request("party.leave", null, null); return; }
            Members.Clear(); Name = "";
            ChatBox.System(SocialNet.T("10827", "You've left the party."));
            Refresh();
        }

        static void KickRow(int row)
        {
            // Only the leader kicks, and row 0, which holds the leader, is out of range along with
            // rows past the list end.
            if (!IAmLeader || row <= 0 || row >= Members.Count) return;
            string who = Members[row].Name;
            if (SocialNet.Online)
            {
                SocialNet.Request("party.kick", new Dictionary<string, object> { ["name"] = who },
                    r => { if (!MiniJson.B(r, "ok")) UiPopup.Message(SocialNet.Err(r), null); });
                return;
            }
            Members.RemoveAt(row);
            ChatBox.System(SocialNet.T("10830", "%s has been kicked from the party.", who));
            // Removing the last other member ends the party: with two members, kicking row 1
            // leaves one, which is cleared and reported as disbanded.
            if (Members.Count <= 1) { Members.Clear(); Name = ""; ChatBox.System(SocialNet.T("10831", "Party has been disbanned.")); }
            Refresh();
        }

        /// <summary>서버가 밀어 준다.</summary>
        public static void OnPush(string t, Dictionary<string, object> m)
        {
            // Prefixed topics go to their own handlers before the switch, so, for example, a
            // "party.uc.x" push never reaches the cases below.
            if (t.StartsWith("party.uc."))
            {
                UndercityParty.OnPush(t, m);
                return;
            }
            if (t.StartsWith("party.patrol."))
            {
                PatrolMission.OnPartyPush(t, m);
                return;
            }
            switch (t)
            {
                case "party.combo":
                    ComboTotal = MiniJson.I(m, "total");
                    // The sender is matched by exact name; when no member matches, only the total
                    // changes.
                    var cm = Members.FirstOrDefault(x => x.Name == MiniJson.S(m, "name"));
                    if (cm != null) cm.Combo = MiniJson.I(m, "combo");
                    Refresh();
                    break;
                case "party.invite":
                    ShowInvite(MiniJson.S(m, "from"), MiniJson.S(m, "party", "Party"), MiniJson.S(m, "message", ""));
                    break;
                case "party.request":
                    ShowRequest(MiniJson.S(m, "from"));
                    break;
                case "party.declined":
                    // A server-supplied message takes priority over the text built from the
                    // sender's name.
                    Refused(MiniJson.S(m, "message", MiniJson.S(m, "from") + " has refused your Party invitation."));
                    break;
                case "party.update":
                    Apply(MiniJson.O(m, "party"));
                    break;
                case "party.notice":
                    string who = MiniJson.S(m, "name");
                    switch (MiniJson.S(m, "type"))
                    {
                        case "joined": ChatBox.System(SocialNet.T("10826", "%s has joined the party.", who)); break;
                        case "left": ChatBox.System(SocialNet.T("10828", "%s has left the party.", who)); break;
                        case "kicked": ChatBox.System(MiniJson.B(m, "you") ? SocialNet.T("10829", "You've been kicked from the party.") : SocialNet.T("10830", "%s has been kicked from the party.", who)); break;
                        case "disbanded": ChatBox.System(SocialNet.T("10831", "Party has been disbanned.")); break;
                    }
                    // Notices only write to chat; member changes arrive separately as
                    // party.update.
                    break;
            }
        }

        /// <summary>
        /// 서버의 파티 묶음을 받아 화면에 옮긴다. 파티에 들어가면 파티바가 뜬다.
        /// </summary>
        public static void Apply(Dictionary<string, object> party)
        {
            // Captured before the clear so that the joined message is shown only on the change
            // from solo to party.
            bool was = InParty;
            // Full replacement: the local list is rebuilt from the push, and a null party leaves
            // it empty.
            Members.Clear();
            Name = "";
            if (party != null)
            {
                Name = MiniJson.S(party, "name", "Party");
                foreach (var r in (MiniJson.L(party, "members") ?? new List<object>()).OfType<Dictionary<string, object>>())
                    Members.Add(new Member
                    {
                        Name = MiniJson.S(r, "name"), Level = Mathf.Max(1, MiniJson.I(r, "level")),
                        Grade = Mathf.Max(1, MiniJson.I(r, "grade", 1)), Avatar = Mathf.Clamp(MiniJson.I(r, "avatar", 1), 1, 8),
                        Leader = MiniJson.B(r, "leader"), Me = MiniJson.S(r, "name") == MyName,
                        City = MiniJson.S(r, "city"), Channel = MiniJson.I(r, "channel"),
                    });
            }
            if (!was && InParty) ChatBox.System(SocialNet.T("10825", "You've joined a party."));
            ComboTotal = party != null ? MiniJson.I(party, "combo") : 0;   // 콤보 합산
            // Bonus is recalculated before Refresh because the bonus depends on member levels from
            // this push.
            UpdateBonus();
            Refresh();
        }

        /// <summary>캡처의 파티바 콤보 열에 쓰던 서버 합산.</summary>
        public static int ComboTotal { get; private set; }

        /// <summary>파티 보너스. 레벨 80까지는 멤버마다 HUV 경험치 5%, 초과는 Mito 5%.</summary>
        public const int PartyBonusLevel = 80;
        public const int PartyBonusStep = 5;
        public static int BonusExp { get; private set; }
        public static int BonusMito { get; private set; }

        /// <summary>영역은 HUD의 저런 이름을 그대로 쓴다(서스·HUD): ID_PARTYBONUS_BASE / DISABLED / EXP / MITO.</summary>
        static NuiView bonusView;

        public static NuiView BonusView => bonusView;

        public static NuiView BarView => bar;
        public static NuiView ListView => list;
        public static NuiView Dialog => dialog;

        /// <summary>보너스가 있으면 표시하고, 없으면 자리를 통째로 치운다.</summary>
        public static void UpdateBonus()
        {
            // Counts members at or below the level limit into low and those above it into high; a
            // solo or offline player gets no bonus.
            int low = 0, high = 0;
            if (InParty && SocialNet.Online)
                foreach (var m in Members) { if (m.Level > PartyBonusLevel) high++; else low++; }
            // Example: levels 50, 80 and 85 give low 2 and high 1, so exp is 10 and mito is 5;
            // level 80 itself counts as low.
            int exp = PartyBonusStep * low, mito = PartyBonusStep * high;
            bool changed = exp != BonusExp || mito != BonusMito;
            BonusExp = exp; BonusMito = mito;
            // The chat notice appears only when the values change to something non-zero, so repeat
            // calls stay quiet and losing the bonus posts nothing.
            if (changed && (exp > 0 || mito > 0))                                            // 대화창에도 적힌다
                ChatBox.System(exp > 0 && mito > 0 ? SocialNet.T("10998", "Party Bonus Applied!!! Exp. and Mito are increased by %d%%, %d%% respectively when playing in HUV gamemode.", exp, mito)
                    : exp > 0 ? SocialNet.T("10996", "Party Bonus Applied!!! Exp. is increased by %d%% when playing HUV gamemode.", exp)
                    : SocialNet.T("10997", "Party Bonus Applied!!! Mito is increased by %d%% when playing HUV gamemode.", mito));

            var ui = UiManager.Instance;
            if (!ui) return;
            // With no bonus, the view is closed rather than hidden, and a later bonus opens it
            // again.
            if (exp == 0 && mito == 0) { SocialUi.Close(ref bonusView); return; }
            if (!bonusView)
            {
                bonusView = ui.Open(BonusDlg);
                var po = bonusView ? bonusView.transform.Find("origin") as RectTransform : null; // 서스가 비운 자리 — 아이콘은 pos 0에 있다
                if (po)
                {
                    // The origin child is anchored to the top-right corner and offset left, so the
                    // panel keeps its place whatever the screen width.
                    po.anchorMin = po.anchorMax = new Vector2(1, 1);
                    po.anchoredPosition = new Vector2(-532, -3);
                }
            }
            if (!bonusView) return;
            bonusView.SetVisible("ID_PARTYBONUS_BASE", true);
            bonusView.SetVisible("ID_PARTYBONUS_DISABLED", false);
            bonusView.SetText("ID_PARTYBONUS_EXP", exp.ToString());
            bonusView.SetText("ID_PARTYBONUS_MITO", mito.ToString());
        }

        /// <summary>milage.party 푸시 — 포스트 보드 카운트가 걸렸을 때. null이면 보이지 않는다.</summary>
        public static bool PatrolShown { get; private set; }

        /// <summary>캡처: ID_PARTYLIST_POST01 "Post 055" — 포스트 수.</summary>
        public static void SetPosts(IDictionary<string, int> posts)
        {
            // A null map hides post counts; members missing from a non-null map get 0.
            PatrolShown = posts != null;
            foreach (var m in Members) m.Posts = posts != null && posts.TryGetValue(m.Name, out int p) ? p : 0;
            Refresh();
        }
        static DriftCombo combo;
        static float comboFind, comboSend;
        static int comboSent;

        /// <summary>파티 중 내 콤보는 파티에도 보낸다.</summary>
        static void TickCombo()
        {
            if (!InParty || !SocialNet.Online) return;
            // The scene search runs at most every two seconds while no DriftCombo is found, and
            // stops once one is cached.
            if (!combo && Time.unscaledTime > comboFind)
            {
                comboFind = Time.unscaledTime + 2f;                                   // 장면을 돌 때마다 그러더라 — 자주 찾지 않는다
                combo = UnityEngine.Object.FindAnyObjectByType<DriftCombo>();
            }
            if (!combo) return;
            int total = combo.Count;
            // A zero count resets comboSent, so that a new chain reaching the same number is sent
            // again.
            if (total == 0) { comboSent = 0; return; }
            // Sends only when the count has changed and 0.25 s have passed since the last send;
            // for example, 3 sent at t=10.0 and 4 at t=10.1 wait, and the count current at t=10.25
            // is sent.
            if (total == comboSent || Time.unscaledTime < comboSend) return;      // 한 번 쌓일 때마다 보내지는 않는다
            comboSend = Time.unscaledTime + 0.25f;
            comboSent = total;
            SocialNet.Request("party.combo", new Dictionary<string, object> { ["count"] = total }, null);
        }

        public static void Tick()
        {
            // Once the party is gone, views left open are closed by Refresh, because InParty is
            // false.
            if (!InParty && (bar || list)) Refresh();
            // Also clears the bonus panel, since UpdateBonus returns zero outside a party.
            if (!InParty && bonusView) UpdateBonus();
            TickCombo();
        }

        public static void ToggleList()
        {
            // Outside a party the flag is left alone, so the list reopens in its last state when a
            // party forms.
            if (!InParty) return;
            ListShown = !ListShown;
            Refresh();
        }

        /// <summary>
        /// Vertical offsets of the four member rows, used to place each cloned portrait; the index
        /// is the row, 0 to 3.
        /// </summary>
        static readonly float[] RowY = { 32f, 84f, 136f, 187f };
        /// <summary>
        /// Portrait clones made by the last Refresh, destroyed and rebuilt on each call.
        /// </summary>
        static readonly List<GameObject> portraits = new List<GameObject>();

        /// <summary>
        /// 캡처대로: 파티바(세로) · 멤버 패널(왼쪽) — 목록을 닫으면 패널은 사라진다.
        /// 멤버 행·초상 주위에 보이던 생김새는 이 코드대로(Simple_/아이콘/장식틀)였다
        /// (사냥꾼·풀장전 때와 같은 구조 — 배경 묶음 이름은 레거시 식별자일 수 있다).
        /// </summary>
        public static void Refresh()
        {
            var m = UiManager.Instance;
            if (!m) return;
            Hook();
            // Outside a party both views are closed and the clone list is dropped, since the
            // clones belonged to the closed list.
            if (!InParty) { SocialUi.Close(ref bar); SocialUi.Close(ref list); portraits.Clear(); return; }
            if (!bar)
            {
                bar = m.Open(Bar);
                // Hides controls that are meant to start hidden, only when the view is first
                // opened.
                SocialUi.HideStartHidden(bar);
            }
            if (bar)
            {
                foreach (string n in new[] { "ID_PARTY_NAME", "ID_PARTY_MEMBERCOUNT" }) bar.SetVisible(n, true);
                bar.SetText("ID_PARTY_NAME", Name);
                bar.SetText("ID_PARTY_MEMBERCOUNT", Members.Count.ToString());
                // Shows patrol post totals when patrol is on, otherwise the server's combo total
                // while online; offline with no patrol, the column is hidden.
                bool showCombo = PatrolShown || SocialNet.Online; // 순찰판 포스트 또는 서버 합산 콤보
                bar.SetVisible("ID_PARTY_COMBOCOUNT", showCombo);
                if (showCombo) bar.SetText("ID_PARTY_COMBOCOUNT", PatrolShown ? "Post " + Members.Sum(x => x.Posts) : ComboTotal.ToString());
            }
            // A hidden list keeps the bar but closes the panel, matching ToggleList.
            if (!ListShown) { SocialUi.Close(ref list); portraits.Clear(); return; }
            if (!list)
            {
                list = m.Open(List);
                SocialUi.HideStartHidden(list);
                portraits.Clear();
            }
            if (!list) return;
            // Previous clones are destroyed before new ones are made, so repeated refreshes do not
            // pile up portraits.
            foreach (var p in portraits) if (p) UnityEngine.Object.Destroy(p);
            portraits.Clear();
            // All eight avatar templates stay hidden; only their clones are shown.
            for (int i = 1; i <= 8; i++) list.SetVisible("ID_PARTYLIST_CHARIMG" + i, false);
            for (int row = 0; row < MaxMembers; row++)
            {
                bool full = row < Members.Count;
                var mb = full ? Members[row] : null;
                int n = row + 1;
                list.SetVisible("ID_PARTYLIST_MEMBERNAME" + n, full);
                list.SetVisible("ID_PARTYLIST_MEMBERLEVEL" + n, full);
                list.SetVisible("ID_PARTYLIST_LEVEL" + n, full);
                list.SetVisible("ID_PARTYLIST_P" + n, full);
                // Kick is offered only to the leader, and never on the player's own row.
                list.SetVisible("ID_PARTYLIST_MEMBERBAN" + n, full && IAmLeader && !mb.Me);
                // 캡처에 라벨 없이 뜨던 칸들 — 꺼낸다.
                foreach (string vanish in new[] { "ID_PARTYLIST_MEMBERPOS" + n, "ID_PARTYLIST_MEMBERCOMBO" + n, "ID_PARTYLIST_OFFLINE" + n })
                    list.SetVisible(vanish, false);
                // Post controls use two-digit numbers, for example ID_PARTYLIST_POST01 for row 1.
                list.SetVisible($"ID_PARTYLIST_POST{n:D2}", full && PatrolShown); // 순찰판이 켜진 파티 — ID_PARTYLIST_POST01 ~ (HUD 실명)
                if (full)
                {
                    if (PatrolShown) list.SetText($"ID_PARTYLIST_POST{n:D2}", "Post " + mb.Posts);
                    list.SetText("ID_PARTYLIST_MEMBERCOMBO" + n, mb.Combo.ToString());
                    list.SetText("ID_PARTYLIST_MEMBERNAME" + n, mb.Name);
                    list.SetText("ID_PARTYLIST_MEMBERLEVEL" + n, "Lv" + mb.Level);
                    list.SetText("ID_PARTYLIST_LEVEL" + n, "(V" + mb.Grade + ")");
                    // Picks the template matching the member's avatar, clamped to 1..8 because the
                    // avatar value can come from local profiles that are not clamped.
                    var img = list.Control("ID_PARTYLIST_CHARIMG" + Mathf.Clamp(mb.Avatar, 1, 8));
                    if (img)
                    {
                        var copy = UnityEngine.Object.Instantiate(img.gameObject, img.transform.parent);
                        copy.name = "portrait " + n;
                        copy.SetActive(true);
                        ((RectTransform)copy.transform).anchoredPosition = new Vector2(-287, -RowY[row]);
                        // Takes the template's sibling position so the clone is drawn at the same
                        // depth.
                        copy.transform.SetSiblingIndex(img.transform.GetSiblingIndex());
                        portraits.Add(copy);
                    }
                }
            }
            list.SetVisible("ID_PARTYLIST_LEAVE", true);
            // While UndercityStage is active, leave and kick stay visible but disabled.
            bool inRun = UndercityStage.Active;                       // 던전 안에서는 파티를 바꾸지 못한다
            list.SetEnabled("ID_PARTYLIST_LEAVE", !inRun);
            for (int i = 1; i <= MaxMembers; i++) list.SetEnabled("ID_PARTYLIST_MEMBERBAN" + i, !inRun); // 탈퇴·추방이 파티 장부를 바꾼다
        }

        /// <summary>로그아웃 — 이 사람 파티는 저장되지 않는다.</summary>
        public static void ResetAll()
        {
            // ListShown is reset to shown, so the next party starts with the list open.
            Members.Clear(); Name = ""; ListShown = true;
            ComboTotal = 0; PatrolShown = false; BonusExp = BonusMito = 0;
            SocialUi.Close(ref dialog); SocialUi.Close(ref bonusView);
            UndercityParty.ResetAll();
            // Refresh then closes the bar and list, because the cleared list makes InParty false.
            Refresh();
        }

        /// <summary>
        /// One displayed member row; Combo and Posts are filled in by pushes after Apply, and Apply
        /// resets both to 0 when it rebuilds the list.
        /// </summary>
        public sealed class Member
        {
            public string Name;
            public int Level;
            /// <summary>
            /// Defaults of 1 match the lower clamps used by Apply and Refresh.
            /// </summary>
            public int Grade = 1;
            public int Avatar = 1;
            public bool Leader, Me;
            public string City; public int Channel;
            public int Combo, Posts;
        }
    }
}
