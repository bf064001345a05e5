namespace DorroRa
{
    /// <summary>
    /// What an egg does when used; each EggDefs entry names one.
    /// </summary>
    public enum EggKind
    {
        Ramen,
        Hat,
        Chair,
        Survey,
        Registry,
        Paint,
        Madara,
        Memorial,
        NakaMat,
        NakaTablet
    }
}
