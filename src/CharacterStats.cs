/*
 * A plain holder for class, race, subrace, sex and six base attributes. Any unset enum takes its
 * first member, so the tests see Human as the default race.
 */
using UnityEngine;

public class CharacterStats : MonoBehaviour
{
	public enum Class
	{
		Fighter,
		Rogue,
		Wizard,
		Priest,
	}

	public enum Race
	{
		Human,
		Elf,
		Dwarf,
	}

	public enum Subrace
	{
		Undefined,
		Highland,
		Lowland,
	}

	public enum Sex
	{
		Male,
		Female,
	}

	public Class CharacterClass;
	public Race CharacterRace;
	public Subrace CharacterSubrace;
	public Sex Gender;

	public int BaseMight;
	public int BaseConstitution;
	public int BaseDexterity;
	public int BasePerception;
	public int BaseIntellect;
	public int BaseResolve;
}
