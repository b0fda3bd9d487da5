/*
 * Models shelf slots, the products placed in them and the moves that carry units between slots,
 * plus helpers that size a box trip and check that units are conserved. Slot.Capacity estimates
 * fit from dimensions, CanPlace adds category, reservation and occupancy rules, and
 * RecordConfirmedUnit shifts one unit per call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StoreOrganizer {
internal static class BoxTrip {
    /// <summary>
    /// Takes the tightest of the four limits, floored at zero: remaining 10, box 6, source 4, room
    /// 8 gives 4.
    /// </summary>
    internal static int LoadSize(int remaining, int boxCapacity, int sourceQuantity, int destinationRoom) { return Math.Max(0, Math.Min(Math.Min(remaining, boxCapacity), Math.Min(sourceQuantity, destinationRoom))); }
    /// <summary>
    /// Sums in long so large counts cannot overflow; units may only leave the source and only
    /// arrive at the destination.
    /// </summary>
    internal static bool Conserved(int originalSource, int originalDestination, int source, int destination, int box) { return source >= 0 && source <= originalSource && destination >= originalDestination && box >= 0 && (long)source + destination + box == (long)originalSource + originalDestination; }
}
internal sealed class Product { public int Id, Category, Equipment; public string Name, Brand; public bool Available, Stackable; public float X, Y, Z; public float? Price; }
internal sealed class Slot {
    public string Id, Fixture, Sector; public int Index, Equipment; public int ProductId, Quantity, Priority; public int DesiredProduct = -1;
    public bool InScope = true, MapOnly, Locked, IsDepot; public string MapSource; public int MapQuantity; public int BoxCapacity;
    public float Length, Width, Height, MinimumVolume; public int[] Categories = Array.Empty<int>();
    /// <summary>
    /// Returns 0 on an equipment mismatch, any non-positive dimension or a volume below
    /// MinimumVolume; height multiplies in only for stackable products.
    /// </summary>
    public int Capacity(Product product) { return product.Equipment != Equipment || !(Length > 0 && Width > 0 && Height > 0 && product.X > 0 && product.Y > 0 && product.Z > 0) || product.X * product.Y * product.Z < MinimumVolume ? 0 : Axis(Length, product.X) * Axis(Width, product.Z) * (product.Stackable ? Axis(Height, product.Y) : 1); }
    /// <summary>
    /// Shelf 100 and item 9 give 100 / 9.9 = 10.1, so 10; clamping means an oversized item still
    /// counts once.
    /// </summary>
    private static int Axis(float shelf, float item) { return (int)Math.Max(1, Math.Min(100, Math.Floor(shelf / (item * 1.1f)))); }
    public bool MatchesCategory(Product product) { return product.Category >= 0 && Array.Exists(Categories, id => id == product.Category); }
    public bool Accepts(Product product) { return MatchesCategory(product) && (DesiredProduct < 0 || DesiredProduct == product.Id); }
    /// <summary>
    /// Swap support skips the category check; an empty slot qualifies if unassigned or reserved for
    /// this product.
    /// </summary>
    public bool CanPlace(Product product, int currentId, int currentQuantity, bool swapSupport = false) { return ((swapSupport ? DesiredProduct < 0 || DesiredProduct == product.Id : Accepts(product)) && Capacity(product) > currentQuantity && (currentId == product.Id || currentQuantity == 0 && (currentId < 0 || DesiredProduct == product.Id))); }
}
internal sealed class Move {
    public Slot From, To; public Product Product; public MovePurpose Purpose;
    public bool EndsSwap, MapRequest; public int Quantity;
    public bool UsesSwapSupport { get { return Purpose == MovePurpose.SwapBuffer || Purpose == MovePurpose.SwapReturn; } }
    internal void RecordConfirmedUnit() {
        // An emptied source resets to -1 so it reads as unassigned.
        From.Quantity--; if (From.Quantity == 0) From.ProductId = -1;
        To.ProductId = Product.Id; To.Quantity++;
    }
}
internal sealed class Plan { public string Fingerprint; public readonly List<Move> Moves = new List<Move>(); public readonly List<string> Issues = new List<string>(); }
}
