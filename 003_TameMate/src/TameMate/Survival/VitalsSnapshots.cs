/*
 * Plain value structs carrying health snapshots; Valid defaults to false, so a default-constructed
 * DamageSnapshot0741 or VitalsSnapshot0741 reads as invalid.
 */
namespace TameMate.Survival
{
    public struct DamageSnapshot0741
    {
        public bool Valid;
        public float Before;
    }

    public struct SpeciesVitals0741
    {
        public global::Character Character;
        public float Native;
        public float Functional;
    }

    public struct VitalsSnapshot0741
    {
        public bool Valid;
        public float Fraction;
        public int Level;
    }
}
