// Stand-in for the CofreFijo mod (velratec.cofrefijo): every item kind has its fixed chest, the placed
// chest near the player that already holds it. J sends the player's items into their chests (Enviar);
// U refills the player's stacks from them (Rellenar). Only the members TameMate reaches (PelroliaBridge)
// are here, by the names it looks up.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CofreFijo
{
    [BepInPlugin("velratec.cofrefijo", "CofreFijo", "1.0.0")]
    public class CofreFijoPlugin : BaseUnityPlugin
    {
        /// <summary>A destination: a chest and its inventory.</summary>
        public class Destino
        {
            public Inventory Inventario;
            public Container Cofre;
        }

        public static CofreFijoPlugin Instancia;
        /// <summary>How a chest is saved after items are moved into it (the game's own Container.Save).</summary>
        public static MethodInfo MetodoGuardarCofre = typeof(Container).GetMethod("Save", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private const float Radio = 20f;

        private ConfigEntry<KeyCode> _teclaRellenar;
        private ConfigEntry<KeyCode> _teclaEnviar;

        private void Awake()
        {
            Instancia = this;
            _teclaRellenar = Config.Bind("Teclas", "TeclaRellenar", KeyCode.U, "Rellena tus pilas desde los cofres cercanos.");
            _teclaEnviar = Config.Bind("Teclas", "TeclaEnviar", KeyCode.J, "Envía tus objetos a los cofres cercanos que ya los guardan.");
        }

        private void Update()
        {
            Player jugador = Player.m_localPlayer;
            if (jugador == null || jugador.IsDead()) return;
            if (_teclaEnviar.Value != KeyCode.None && Input.GetKeyDown(_teclaEnviar.Value)) Enviar(jugador);
            if (_teclaRellenar.Value != KeyCode.None && Input.GetKeyDown(_teclaRellenar.Value)) Rellenar();
        }

        /// <summary>Moves every item the player does not wear into the chest that already holds its kind.</summary>
        private void Enviar(Player jugador)
        {
            IList destinos = ReunirDestinos(jugador);
            Inventory propio = jugador.GetInventory();
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(propio.GetAllItems()))
            {
                if (item.m_equipped) continue;
                Destino destino = ElegirDestino(destinos, item, item.m_stack);
                if (destino != null && Mover(propio, destino.Inventario, item, item.m_stack)) MetodoGuardarCofre.Invoke(destino.Cofre, null);
            }
        }

        /// <summary>Tops the player's stacks up to full from the chests around.</summary>
        private void Rellenar()
        {
            Player jugador = Player.m_localPlayer;
            if (jugador == null) return;
            IList destinos = ReunirDestinos(jugador);
            foreach (ItemDrop.ItemData item in jugador.GetInventory().GetAllItems())
            {
                foreach (Destino destino in destinos)
                {
                    int falta = item.m_shared.m_maxStackSize - item.m_stack;
                    if (falta <= 0) break;
                    foreach (ItemDrop.ItemData guardado in new List<ItemDrop.ItemData>(destino.Inventario.GetAllItems()))
                    {
                        if (guardado.m_shared.m_name != item.m_shared.m_name || falta <= 0) continue;
                        int n = Mathf.Min(falta, guardado.m_stack);
                        destino.Inventario.RemoveItem(guardado, n);
                        item.m_stack += n;
                        falta -= n;
                        MetodoGuardarCofre.Invoke(destino.Cofre, null);
                    }
                }
            }
        }

        /// <summary>The placed chests within reach of the player (not graves, not creatures' bags).</summary>
        public IList ReunirDestinos(Player jugador)
        {
            List<Destino> destinos = new List<Destino>();
            foreach (Container cofre in Object.FindObjectsOfType<Container>())
            {
                if (cofre.GetComponent<Piece>() == null || cofre.GetComponent<TombStone>() != null || cofre.GetComponent<Character>() != null) continue;
                if (Vector3.Distance(cofre.transform.position, jugador.transform.position) > Radio) continue;
                destinos.Add(new Destino { Inventario = cofre.GetInventory(), Cofre = cofre });
            }
            return destinos;
        }

        /// <summary>The first chest that already holds this kind of item and has room for the amount; null if none.</summary>
        public static Destino ElegirDestino(IList destinos, ItemDrop.ItemData item, int cantidad)
        {
            foreach (Destino destino in destinos)
                if (destino.Inventario.HaveItem(item.m_shared.m_name) && destino.Inventario.CanAddItem(item, cantidad)) return destino;
            return null;
        }

        /// <summary>Moves an amount of a stack from one inventory to the other.</summary>
        public static bool Mover(Inventory desde, Inventory hacia, ItemDrop.ItemData item, int cantidad)
        {
            if (cantidad <= 0 || cantidad > item.m_stack || !hacia.CanAddItem(item, cantidad)) return false;
            ItemDrop.ItemData copia = item.Clone();
            copia.m_stack = cantidad;
            copia.m_equipped = false;
            if (!hacia.AddItem(copia)) return false;
            desde.RemoveItem(item, cantidad);
            return true;
        }
    }
}
