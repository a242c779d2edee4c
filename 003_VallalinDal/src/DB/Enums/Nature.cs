namespace Vallalin.Dal.DB.Enums;

public enum Nature
{
    STATIC,
    DYNAMIC,
    SIMPLE
}
