// Stand-in for the game's Il2CppScheduleOne.Employees: the four hireable employee kinds, each an NPC
// assigned to one property with a bed as home and stations to work at.
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;

namespace Il2CppScheduleOne.Employees;

/// <summary>An employee of a property; <see cref="DataType"/> names its saved record kind.</summary>
public abstract class Employee : NPCs.NPC
{
    public Property.Property AssignedProperty;
    public bool PaidForToday;
    public BedItem Bed;
    public Il2CppSystem.Collections.Generic.List<BuildableItem> Stations = new();

    public abstract string DataType { get; }

    /// <summary>
    /// Makes an employee of the saved kind for the property, at its NPC spawn point; null for a kind
    /// the game does not know.
    /// </summary>
    public static Employee Spawn(Property.Property property, string dataType, string guid, string firstName)
    {
        var holder = new GameObject(firstName);
        Employee employee = dataType switch
        {
            "BotanistData" => holder.AddComponent<Botanist>(),
            "ChemistData" => holder.AddComponent<Chemist>(),
            "CleanerData" => holder.AddComponent<Cleaner>(),
            "PackagerData" => holder.AddComponent<Packager>(),
            _ => null,
        };
        if (employee == null)
        {
            UnityEngine.Object.DestroyImmediate(holder);
            return null;
        }
        employee.BakedGUID = guid;
        employee.FirstName = firstName;
        employee.AssignedProperty = property;
        if (property.NPCSpawnPoint != null) holder.transform.position = property.NPCSpawnPoint.position;
        property.Employees.Add(employee);
        return employee;
    }
}

public class Botanist : Employee
{
    public override string DataType => "BotanistData";
}

public class Chemist : Employee
{
    public override string DataType => "ChemistData";
}

public class Cleaner : Employee
{
    public override string DataType => "CleanerData";
}

public class Packager : Employee
{
    public override string DataType => "PackagerData";
}
