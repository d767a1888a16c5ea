/*
 * Defines the data shape of one staged scene as nested records inside the partial ScenePlayer
 * class, with no behaviour of its own. Scene is the root: its first five positional members
 * (length, markers, actors, camera cuts, audio) must always be supplied, and every later member
 * defaults to null, except SchemaName, which defaults to "atoi-scene-1". Code reading a Scene must
 * therefore treat a null list or reference as "not given". TitleCue, TemplateRef, LengthRule and
 * CaptionCue are the leaf records it points to. Record equality compares the dictionaries and
 * lists by reference, not by content, so two scenes built from separate but identical collections
 * are not equal.
 */
using System.Collections.Generic;
namespace NorroRia.Motion
{
  public sealed partial class ScenePlayer
  {
    public sealed partial record AudioClip;

    /// <summary>
    ///     연출 가이드 제목 큐. <see cref="Kind" />는 ``name` | `issue` | `comment` |
    ///     `translation``이고, 카메라는 여기에 손대지 않는다
    ///     (가이드 큐만 있으면 기존 자막/카메라가 무변경으로 돈다).
    /// </summary>
    /// <param name="Kind">``name`` | `issue` | `comment` | `translation``.</param>
    /// <param name="At">발화 시각 — 자막 타이밍과 같은 <see cref="At" />.</param>
    /// <param name="DurationSeconds">표시 길이 — <see cref="TitleProtocol.DurationSeconds" />.</param>
    /// <param name="Text">표시 글자 — <see cref="TitleProtocol.TextFor" />로 고른 한 줄.</param>
    /// <param name="TextEn">영문안(번역 는 `acceptedEn`) — `null`이면 안 그린다.</param>
    public sealed record TitleCue(string Kind, ScenePlayer.At At, double DurationSeconds, string Text, string TextEn = null);

    /// <summary>
    ///     스토리보드 제목 카드 템플릿 참조.
    ///     <paramref name="Id" />는 템플릿 파일의
    ///     <c>id</c>와 대응, <paramref name="Version" />은 짝이 되는 <c>schema/title-spec.json</c>의 버전
    ///     — 그 일치는 design-review / 검증이 본다.
    ///     <paramref name="Fields" />는 선언 다운케이스 슬롯명→값이다.
    /// </summary>
    public sealed record TemplateRef(string Id, int Version, IReadOnlyDictionary<string, string> Fields);

    /// <summary>
    ///     Scene 길이 규칙 — 말의 길이가 곧 장면의 길이다.
    ///     어떤 클립의 <paramref name="AudioId" />(<see cref="AudioClip.Id" />) 길이 + 클립의 <see cref="AudioClip.At" /> + <paramref name="OffsetSeconds" />로
    ///     <see cref="Scene.LengthSeconds" />를 정한다 — 그 규칙 위반(실제 합성 길이 ±1프레임 초과 등)은 design-review가
    ///     일으킨다. <paramref name="Marker" />는 그 구간 이름이다.
    /// </summary>
    public sealed record LengthRule(string AudioId, double OffsetSeconds, string Marker = null);

    /// <summary>
    /// A caption gives its time span as plain Start and End seconds, unlike TitleCue, which uses an
    /// At plus a duration. The positional record does no validation, so Kind, Text, Lang, Id and
    /// the Start/End order are stored exactly as passed. Use a with-expression to change one value,
    /// because the properties are init-only.
    /// </summary>
    public sealed record CaptionCue(string Kind, string Text, double Start, double End, string Lang, string Id);

    /// <param name="Markers">이름 있는 구간 — 대본이 이 이름으로 "여기서 밀기"를 가리킨다.</param>
    /// <param name="SchemaName">
    ///     어떤 scene schema 세대로 쓰여진 계약인지 코드에서 읽을 때 필요한 표식이다.
    ///     기본값은 V1 세대를 유지한다 — 오류 목록은 <see cref="SceneDocument" />과 맞춘다.
    /// </param>
    /// <param name="Lights">조명 큐 — 생략하면 처음부터 그 밝기.</param>
    /// <param name="CaptionStyle">
    ///     자막 스킨 이름. 합격이 아니라 재료다 — 풀밭 대비는 시각
    ///     대조 테스트와 시안 합격으로 남는다. 이름만 미리보기 설계도에 내고, S2는
    ///     같은 준비 단계에서 값을 그대로 가진다 — 글자의 단일 목록은 Runtime에 둔다.
    /// </param>
    /// <param name="Titles">제목 카드 큐 — 가이드 큐만 비우면 기존 자막/카메라가 그대로다. V2 제목은 `Storyboard`다.</param>
    /// <param name="Template">스토리보드 템플릿 참조 — <see cref="TemplateRef" />. 사용자 유형이 이 한 줄을 고른다.</param>
    /// <param name="Length">Scene 길이 규칙.</param>
    /// <param name="Song">`Song : Scene`의 악보·가사 참조 — 이미 존재하는 가락·acceptedEn과 연결된다.</param>
    /// <param name="Choreography">연출 의도 — 몸짓·프레이밍.</param>
    /// <param name="Presentation">
    ///     세로장면이 바닥에 그리던 발표 대본을 가로 프레이밍의 발표자
    ///     노트 표면으로 실어 둔다. 판넬 스킨이 아니라 모달리티 중립 대본 전달물이다.
    /// </param>
    public sealed partial record Scene(
      double LengthSeconds,
      IReadOnlyDictionary<string, double> Markers,
      IReadOnlyList<ScenePlayer.Actor> Actors,
      IReadOnlyList<ScenePlayer.CameraCut> Camera,
      IReadOnlyList<ScenePlayer.AudioClip> Audio,
      StageSet.Ref Set = null,
      string SchemaName = "atoi-scene-1",
      IReadOnlyList<ScenePlayer.LightCue> Lights = null,
      string CaptionStyle = null,
      IReadOnlyList<ScenePlayer.TitleCue> Titles = null,
      ScenePlayer.TemplateRef Template = null,
      ScenePlayer.LengthRule Length = null,
      ScenePlayer.Song Song = null,
      ScenePlayer.Choreo Choreography = null,
      IReadOnlyList<ScenePlayer.SlideCue> Slides = null,
      ScenePlayer.PresentationSpec Presentation = null);
  }
}
