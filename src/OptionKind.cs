/*
 * Defines four option kinds: modules, weapons, items and weapon crates.
 */
using CG.Ship;
using CG.Ship.Object;
using CG.Ship.Upgrades;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewShipCustomizer
{
	internal enum OptionKind
	{
		Module,
		Weapon,
		Item,
		WeaponCrate
	}
}
