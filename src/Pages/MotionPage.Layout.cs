/*
 * Builds the page in code: a scrolling panel fixed at 300 units on the left, whose buttons and
 * sliders call click handlers, and a transparent BoxView filling the right column.
 */
namespace NorroRia.Pages;

using NorroRia.Rbfx;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

/// <summary>
/// 動き確認ページ。左のパネルで 2a（同梱サンプル Jack_Walk.ani）と 2b（人体・表情・カツラ・衣服）を
/// 操作し、右の 3D 面で動きを目で確認する。
/// </summary>
public partial class MotionPage : RbfxHostPage
{
	/// <summary>
	/// These fields are set by InitializeComponent and stay null until it runs.
	/// </summary>
	private Label StatusLabel;
	private Button BodyCycleButton;
	private Button LoadBodyButton;
	private Button WigCycleButton;
	private FlexLayout MotionButtons;
	private Label MouthLabel;
	private Slider MouthSlider;
	private Label SmileLabel;
	private Slider SmileSlider;
	private Button LightButton;
	private Button OrbitTargetButton;
	private Label TimeLabel;
	private BoxView Motion3DSurface;

	/// <summary>ページの画面（左に操作パネル、右に 3D 面）を組み立てる。</summary>
	private void InitializeComponent()
	{
		Title = "動き";

		static Label SectionLabel(string text) => new Label
		{
			Text = text,
			FontSize = 13,
			FontAttributes = FontAttributes.Bold,
		};

		static Button PanelButton(string text, EventHandler handler)
		{
			var button = new Button
			{
				Text = text,
				FontSize = 12,
				Padding = new Thickness(6, 4),
			};
			button.Clicked += handler;
			return button;
		}

		static Button GridButton(string text, EventHandler handler, int row, int column)
		{
			var button = new Button
			{
				Text = text,
				FontSize = 12,
				Padding = new Thickness(4, 4),
			};
			button.Clicked += handler;
			Grid.SetRow(button, row);
			Grid.SetColumn(button, column);
			return button;
		}

		var panel = new VerticalStackLayout { Spacing = 6 };

		StatusLabel = new Label
		{
			Text = "3D初期化待ち…",
			FontSize = 12,
			LineBreakMode = LineBreakMode.WordWrap,
		};
		panel.Children.Add(StatusLabel);

		// 2a: 同梱サンプル
		panel.Children.Add(SectionLabel("2a 同梱サンプル（Jack_Walk.ani）"));
		var jackGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 6,
			RowDefinitions = new RowDefinitionCollection(
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto)),
			RowSpacing = 6,
		};
		jackGrid.Children.Add(GridButton("Jack を出す", OnLoadJackClicked, 0, 0));
		jackGrid.Children.Add(GridButton("再生（ループ）", OnJackPlayClicked, 0, 1));
		jackGrid.Children.Add(GridButton("停止", OnJackStopClicked, 1, 0));
		jackGrid.Children.Add(GridButton("時刻を50%へ", OnJackSetTimeClicked, 1, 1));
		jackGrid.Children.Add(GridButton("フェードアウト1秒", OnJackFadeOutClicked, 2, 0));
		jackGrid.Children.Add(GridButton("フェードイン1秒", OnJackFadeInClicked, 2, 1));
		panel.Children.Add(jackGrid);

		// 2b: 人体
		panel.Children.Add(SectionLabel("2b 人体（本人の顔・表情・カツラ）"));
		BodyCycleButton = PanelButton("体型: —", OnCycleBodyClicked);
		panel.Children.Add(BodyCycleButton);
		LoadBodyButton = PanelButton("人体を読む（本人の顔＋表情）", OnLoadBodyClicked);
		panel.Children.Add(LoadBodyButton);
		WigCycleButton = PanelButton("カツラ: —", OnCycleWigClicked);
		WigCycleButton.LineBreakMode = LineBreakMode.TailTruncation;
		panel.Children.Add(WigCycleButton);
		panel.Children.Add(PanelButton("カツラ装着", OnAttachWigClicked));

		// 衣服
		panel.Children.Add(SectionLabel("衣服（ステップ4：追従）"));
		panel.Children.Add(PanelButton("Tシャツを着せる（保存資産＋ボーンウェイト）", OnWearGarmentClicked));
		panel.Children.Add(PanelButton("脱ぐ", OnRemoveGarmentClicked));

		// ポーズと動作
		panel.Children.Add(SectionLabel("ポーズ（0.6秒で遷移）と動作"));
		MotionButtons = new FlexLayout
		{
			Wrap = FlexWrap.Wrap,
			JustifyContent = FlexJustify.Start,
		};
		panel.Children.Add(MotionButtons);
		panel.Children.Add(PanelButton("歩きながら手を振る（歩きに上半身を重ねる）", OnWalkAndWaveClicked));

		// 表情
		MouthLabel = new Label { Text = "表情 mouthOpen 0.00", FontSize = 12 };
		panel.Children.Add(MouthLabel);
		MouthSlider = new Slider { Minimum = 0, Maximum = 1, Value = 0 };
		MouthSlider.ValueChanged += OnMorphChanged;
		panel.Children.Add(MouthSlider);
		SmileLabel = new Label { Text = "表情 smile 0.00", FontSize = 12 };
		panel.Children.Add(SmileLabel);
		SmileSlider = new Slider { Minimum = 0, Maximum = 1, Value = 0 };
		SmileSlider.ValueChanged += OnMorphChanged;
		panel.Children.Add(SmileSlider);

		// カメラ
		panel.Children.Add(SectionLabel("カメラ"));
		var cameraGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 6,
			RowDefinitions = new RowDefinitionCollection(
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto)),
			RowSpacing = 6,
		};
		cameraGrid.Children.Add(GridButton("◀ 回す", OnOrbitLeftClicked, 0, 0));
		cameraGrid.Children.Add(GridButton("回す ▶", OnOrbitRightClicked, 0, 1));
		cameraGrid.Children.Add(GridButton("正面", OnOrbitResetClicked, 0, 2));
		cameraGrid.Children.Add(GridButton("寄る", OnZoomInClicked, 1, 0));
		cameraGrid.Children.Add(GridButton("引く", OnZoomOutClicked, 1, 1));
		LightButton = GridButton("明るさ: ×1.8", OnCycleLightClicked, 1, 2);
		cameraGrid.Children.Add(LightButton);
		OrbitTargetButton = GridButton("注視: 全身", OnOrbitTargetClicked, 2, 0);
		cameraGrid.Children.Add(OrbitTargetButton);
		panel.Children.Add(cameraGrid);

		// 取込みと自動確認
		panel.Children.Add(PanelButton("サンプルの歩きを取り込む（Mixamo→我々の規約）", OnImportSampleClicked));
		panel.Children.Add(PanelButton("自動確認（2a と 2b を順に測ってログへ）", OnAutoCheckClicked));
		panel.Children.Add(PanelButton("自動確認（衣服の追従と貫通）", OnGarmentCheckClicked));

		TimeLabel = new Label { Text = "", FontSize = 11 };
		panel.Children.Add(TimeLabel);

		var scroll = new ScrollView { Content = panel };
		Grid.SetColumn(scroll, 0);

		Motion3DSurface = new BoxView { Color = Colors.Transparent };
		Grid.SetColumn(Motion3DSurface, 1);

		var root = new Grid
		{
			Padding = new Thickness(8),
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(new GridLength(300, GridUnitType.Absolute)),
				new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 8,
		};
		root.Children.Add(scroll);
		root.Children.Add(Motion3DSurface);

		Content = root;
	}
}
