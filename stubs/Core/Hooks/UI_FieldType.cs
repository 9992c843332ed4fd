// Stand-in for the core plug-in (garneno.unitcreator): the kinds of editor fields.
namespace GarneNo.Fields
{
    public enum UI_FieldType
    {
        Number, Int, Toggle, Dropdown, Vector3, Text, File, UnitName,

        Float = Number, FloatField = Number,
        IntField = Int,
        Bool = Toggle, Boolean = Toggle,
        DropDown = Dropdown, DROPDOWN = Dropdown, Dropdown3 = Dropdown, ComboBox = Dropdown, Choice = Dropdown, Enum = Dropdown,
        Vector3Field = Vector3,
    }
}
