namespace NorroRia.Pattern
{
    /// <summary>
    /// PanelId の分類。
    /// </summary>
    public static class PanelIds
    {
        /// <summary>体に属するパネル (前身頃・後ろ身頃・前の左右)</summary>
        public static bool IsBody(PanelId id) => id is PanelId.Back or PanelId.Front
            or PanelId.FrontLeft or PanelId.FrontRight;

        /// <summary>前側のパネル (前身頃と前の左右)</summary>
        public static bool IsFront(PanelId id) => id is PanelId.Front
            or PanelId.FrontLeft or PanelId.FrontRight;

        /// <summary>ラペルの左右</summary>
        public static bool IsLapel(PanelId id) => id is PanelId.LapelLeft or PanelId.LapelRight;

        /// <summary>襟の折り返し 2 点。</summary>
        public static bool IsCollarFall(PanelId id)
            => id is PanelId.CollarFall or PanelId.CollarFallRight;

        /// <summary>
        /// 襟 3 点 (台襟 1 + 折り返し 2)。
        /// </summary>
        public static bool IsCollar(PanelId id) => id == PanelId.CollarStand || IsCollarFall(id);
    }
}
