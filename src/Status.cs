/*
 * Declares two enumerations in the co_zpracování namespace.
 */
namespace co_zpracování
{
    /// <summary>
    /// Stored as a byte, with an explicit value for every member.
    /// </summary>
    public enum Kraje : byte { Praha = 11, Středočeský = 21, Jihočeský = 31, Plzeňský = 32, Karlovarský = 41, Ústecký = 42, Liberecký = 51, Královéhradecký = 52, Pardubický = 53, Vysočina = 61, Jihomoravský = 62, Olomoucký = 71, Zlínský = 72, Moravskoslezský = 81, Zkušební2 = 98, Zkušební1 = 99 }
    /// <summary>
    /// Nepřihlášen is -1, so Tazatel takes 0 and the later members count up to Administrátor at 5.
    /// </summary>
    public enum RoleEnum {Nepřihlášen = -1, Tazatel, Garant, SprávceTazatelů, GrantSprávceTazatelů, SprávceČR, Supervizor, Administrátor}
}
