/*
 * One roster entry; only the name is kept, and it is trimmed on save.
 */
namespace DutyIsland.Models;

public class Student
{
    public string Name { get; set; } = "";
}
