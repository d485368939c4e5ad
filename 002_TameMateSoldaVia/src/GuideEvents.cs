/*
 * Static entry points for guide events. Difficulty and blood moon events are forwarded to other
 * advice helpers. Rejection, altar and ocean events each queue one advice entry under the
 * "tamemate_guide" category with a fixed key, with title and body passed through ModLanguage.Text.
 */
namespace TameMate.SoldaVia
{
    public static class GuideEvents
    {
        public static void Difficulty(int preset, bool announce)
        { BalanceGuide0738.Advice(preset, announce); }
        public static void BloodMoon(bool active, bool announce)
        { AdvicePresentation0737.BloodMoon(active, announce); }

        public static void Rejected()
        {
            // The percentages and timings in this body are display text only; nothing in this
            // method enforces them.
            AdviceFeature.Queue("tamemate_taming_rejected", ModLanguage.Text("La criatura ha rechazado el vínculo"),
                ModLanguage.Text("La doma de combate comienza con 30% al nivel mínimo efectivo; Cataclysm o No-muerto comienzan con 20%, y ambos combinados con 10%. Cada nivel adicional suma 5 puntos. Un rechazo añade +10% vida y daño, hasta +30%, y bloquea otro intento durante 30 segundos. Esa furia desaparece al aceptar la doma. Consulta requisitos y dificultad en F11."), "tamemate_guide");
        }
        public static void Altar(string altar, string name)
        {
            // The altar id goes into the key, so each altar gets its own entry. The creature name
            // is inserted untranslated between translated fragments.
            AdviceFeature.Queue("tamemate_altar_" + altar,
                ModLanguage.Text("Un nuevo rival: ") + name,
                ModLanguage.Text("Has cumplido el requisito de progreso y el altar existente más cercano de ") + name + ModLanguage.Text(" está señalado en el mapa. Conserva sus trofeos para consagrar su pasiva desde el inventario. F11 explica requisitos, pasivas y progresión de biomas."), "tamemate_guide");
        }
        public static void OceanSummoned()
        {
            // The key is fixed, so every summon queues under the same advice id.
            AdviceFeature.Queue("tamemate_ocean_summoned", ModLanguage.Text("Jörmungandr ha emergido"),
                ModLanguage.Text("El Cuerno de las Mareas es reutilizable: los materiales y trofeos se pagan al fabricarlo. Derrota a Jörmungandr y recoge su trofeo flotante para consagrar Dominio Abisal. Consulta F11 para ver beneficios y costes por rango."), "tamemate_guide");
        }
    }
}
