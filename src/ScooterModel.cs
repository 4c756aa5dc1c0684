using Il2CppScheduleOne.Skating;
using UnityEngine;

namespace ElectricScooter
{
    // The scooter's parts, built from placeholder shapes on the board. +z runs along the deck
    // toward the handlebar, +y up, and the left grip sits at negative x.
    public static class ScooterModel
    {
        public const string Name = "Electric Scooter";
        // The grips' height over the deck as built, before any rise.
        public const float BarHeight = 0.65f;
        private const float StemZ = 0.35f;
        private const float GripX = 0.24f;
        private const float GripThickness = 0.035f;
        private const float GripLength = 0.1f;
        private const float BarThickness = 0.025f;

        // The parts on this board, built on the first call and found again on later ones.
        public static Transform Parts(Skateboard board)
        {
            var deck = board.transform;
            for (var i = 0; i < deck.childCount; i++)
            {
                var child = deck.GetChild(i);
                if (child.name == Name) return child;
            }
            var parts = new GameObject(Name).transform;
            parts.SetParent(deck, false);
            // Cylinders stand along their y, so the handlebar and grips are laid across x.
            var across = Quaternion.AngleAxis(90f, Vector3.forward);
            Part(parts, "Stem", Vector3.zero, Quaternion.identity, new Vector3(BarThickness, 1f, BarThickness));
            Part(parts, "Handlebar", Vector3.zero, across, new Vector3(BarThickness, GripX, BarThickness));
            foreach (var x in new[] { -GripX, GripX })
                Part(parts, "Grip", new Vector3(x, 0f, 0f), across, new Vector3(GripThickness, GripLength * 0.5f, GripThickness));
            RaiseHandlebar(parts, 0f);
            return parts;
        }

        private static void Part(Transform parts, string name, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cylinder).transform;
            part.name = name;
            part.SetParent(parts, false);
            part.localPosition = position;
            part.localRotation = rotation;
            part.localScale = scale;
        }

        // Puts the handlebar and its grips at their built height plus rise; the stem reaches
        // from the deck up to them.
        public static void RaiseHandlebar(Transform parts, float rise)
        {
            var height = BarHeight + rise;
            for (var i = 0; i < parts.childCount; i++)
            {
                var part = parts.GetChild(i);
                if (part.name == "Stem")
                {
                    part.localPosition = new Vector3(0f, height * 0.5f, StemZ);
                    part.localScale = new Vector3(BarThickness, height * 0.5f, BarThickness);
                }
                else if (part.name == "Handlebar" || part.name == "Grip")
                {
                    part.localPosition = new Vector3(part.localPosition.x, height, StemZ);
                }
            }
        }
    }
}
