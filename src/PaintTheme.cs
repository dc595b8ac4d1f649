namespace FuelCruiser;

/// <summary>
/// Exterior paint schemes. Members are saved by name in the config file and sent as ints over the
/// network, so existing members keep their names and order.
/// </summary>
public enum PaintTheme
{
    SalvageYellow
}
