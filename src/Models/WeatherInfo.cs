/*
 * One weather reading for the island: the place, a description and a whole-degree Celsius
 * temperature.
 */
namespace DutyIsland.Models;

public class WeatherInfo
{
    public string Place { get; set; } = "";
    public string Description { get; set; } = "";
    public int Temperature { get; set; } // °C
    public DateTime FetchedAt { get; set; }
}
