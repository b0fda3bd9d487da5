/*
 * Builds a restocking plan for store slots. It checks the inventory, turns map requests into
 * moves, fills or swaps each slot toward its desired product, and then clears stock from slots
 * that do not accept it. Every stage shares two working dictionaries keyed by slot Id, one for
 * quantity and one for product id. AddMove updates both as each move is recorded, so later stages
 * see the effect of earlier moves. TrySwap, DepotBoxes and StoreExcess exchange stock through
 * empty buffer slots and depot boxes. Distribute spreads leftover stock, and blocking problems
 * become localized issues in the plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace StoreOrganizer {
internal static class Planner {
 public static Plan Create(IReadOnlyList<Slot> slots, IReadOnlyDictionary<int,Product> products) {
  // Sorting by Id ordinally makes every later pass, and the fingerprint, independent of input
  // order. The fingerprint is taken before validation, so a rejected plan still carries one.
  var sorted=slots.OrderBy(x=>x.Id,StringComparer.Ordinal).ToArray(); var plan=new Plan{Fingerprint=Fingerprint(sorted,products)};
  // Rejects the whole inventory with no moves in these cases: a blank Id, a negative quantity, a
  // stocked slot with a negative product id, or two slots sharing an Id.
  if (sorted.Any(x=>string.IsNullOrWhiteSpace(x.Id)||x.Quantity<0||x.Quantity>0&&x.ProductId<0)||sorted.Select(x=>x.Id).Distinct(StringComparer.Ordinal).Count()!=sorted.Length) { plan.Issues.Add(InterfaceLanguage.T("Inventário inválido ou IDs de slot duplicados. Atualize a leitura.","Invalid inventory or duplicate slot IDs. Refresh the inventory.")); return plan; }
  // current and ids are the working state that AddMove mutates; bySlot resolves map source Ids.
  var current=sorted.ToDictionary(x=>x.Id,x=>x.Quantity,StringComparer.Ordinal); var ids=sorted.ToDictionary(x=>x.Id,x=>x.ProductId,StringComparer.Ordinal); var bySlot=sorted.ToDictionary(slot=>slot.Id,StringComparer.Ordinal);
  foreach (var target in sorted.Where(slot=>slot.MapQuantity>0)) {
   Product product; Slot source;
   // The request is skipped unless all of these hold: the product is available; both slots are
   // distinct, unlocked and not depots; the source holds at least MapQuantity of that product; the
   // target can place it within capacity. The long cast keeps the sum from overflowing int.
   if(!products.TryGetValue(target.DesiredProduct,out product)||!product.Available||target.Locked||target.IsDepot||string.IsNullOrEmpty(target.MapSource)||!bySlot.TryGetValue(target.MapSource,out source)||ReferenceEquals(source,target)||source.Locked||source.IsDepot||ids[source.Id]!=product.Id||current[source.Id]<target.MapQuantity||!target.CanPlace(product,ids[target.Id],current[target.Id],false)||(long)current[target.Id]+target.MapQuantity>target.Capacity(product)) { plan.Issues.Add(InterfaceLanguage.T($"{target.Fixture} [{target.Index+1}] · pedido do mapa pendente: confira a origem, o estoque e o espaço no destino.", $"{target.Fixture} [{target.Index+1}] · pending map request: check the source, stock and destination capacity.")); continue; }
   // AddMove appended the move last, so the final entry is the one flagged.
   AddMove(source,target,product,target.MapQuantity,current,ids,plan.Moves); plan.Moves[plan.Moves.Count-1].MapRequest=true;
  }
  // usedForReturn holds swap donors, which later fill sources and clearing skip. usedForBuffer
  // holds swap buffers, excluded as clearing destinations. destinations indexes eligible slots
  // under each accepted category and equipment pair.
  var usedForReturn=new HashSet<Slot>(); var usedForBuffer=new HashSet<Slot>(); var destinations=new Dictionary<(int Category,int Equipment),List<Slot>>();
  foreach(var slot in sorted.Where(x=>x.InScope&&!x.IsDepot&&!x.Locked&&!x.MapOnly)) foreach(var category in slot.Categories.Distinct()){var key=(category,slot.Equipment);List<Slot> list; if(!destinations.TryGetValue(key,out list)) destinations.Add(key,list=new List<Slot>()); list.Add(slot);}
  var remaining=sorted.Where(x=>x.InScope&&!x.Locked&&!x.MapOnly&&x.DesiredProduct>=0).ToList(); var errors=new Dictionary<Slot,string>(); int previousCount;
  // Failed targets are retried, because moves made for other targets can change stock and buffers.
  // The loop ends when a pass removes nothing or nothing remains.
  do {
   previousCount=remaining.Count;
   foreach(var target in remaining.ToArray()) {
    int wanted=target.DesiredProduct; Product desired;
    if(!products.TryGetValue(wanted,out desired)||!desired.Available||!target.Accepts(desired)||target.Capacity(desired)==0) {remaining.Remove(target);plan.Issues.Add(InterfaceLanguage.T($"{target.Fixture} [{target.Index+1}] · escolha indisponível ou incompatível.", $"{target.Fixture} [{target.Index+1}] · selection unavailable or incompatible."));continue;}
    // A slot already stocked with its desired product needs no move.
    if(ids[target.Id]==wanted&&current[target.Id]>0) {remaining.Remove(target);continue;}
    // Moves are tried on copies and committed only when the target is served, so a failed attempt
    // leaves current and ids untouched.
    var batch=new List<Move>(); var trialQuantities=new Dictionary<string,int>(current,StringComparer.Ordinal); var trialIds=new Dictionary<string,int>(ids,StringComparer.Ordinal);
    // The target holds some other product, so it needs a swap.
    if(trialQuantities[target.Id]>0) {
     Product previous;Slot donor;
     if(!products.TryGetValue(trialIds[target.Id],out previous)||!previous.Available||!TrySwap(sorted,target,desired,previous,trialQuantities,trialIds,batch,out donor)) {errors[target]=InterfaceLanguage.T($"{target.Fixture} [{target.Index+1}] · troca pendente: confira a capacidade dos slots de apoio e o espaço em caixas do mesmo produto no depósito.", $"{target.Fixture} [{target.Index+1}] · swap pending: check temporary slot capacity and space in storage boxes for this product.");continue;}
     usedForReturn.Add(donor);foreach(var move in batch.Where(x=>x.Purpose==MovePurpose.SwapBuffer))usedForBuffer.Add(move.To);current=trialQuantities;ids=trialIds;plan.Moves.AddRange(batch);remaining.Remove(target);
     continue;
    }
    int required=target.Capacity(desired);
    // Sources are in-scope slots holding the wanted product that do not want it themselves and are
    // not swap donors. Slots that cannot accept the product come first, then fuller ones, then by
    // Id.
    foreach(var src in sorted.Where(x=>x.InScope&&!x.IsDepot&&!ReferenceEquals(x,target)&&!x.Locked&&!usedForReturn.Contains(x)&&x.DesiredProduct!=wanted&&trialIds[x.Id]==wanted&&trialQuantities[x.Id]>0).OrderBy(x=>x.Accepts(desired)).ThenByDescending(x=>trialQuantities[x.Id]).ThenBy(x=>x.Id,StringComparer.Ordinal)) {
     // Each source gives what the target still lacks, up to its stock. Example: with required 10
     // and sources of 7 and 6, the moves are 7 then 3, and the next amount is 0.
     int amount=Math.Min(trialQuantities[src.Id],required-trialQuantities[target.Id]);if(amount==0)break;AddMove(src,target,desired,amount,trialQuantities,trialIds,batch);
    }
    // Partial filling counts as success; only a still-empty target is an error.
    if(trialQuantities[target.Id]==0){errors[target]=InterfaceLanguage.T($"{target.Fixture} [{target.Index+1}] · {desired.Name} sem estoque disponível no escopo. Troca pendente.", $"{target.Fixture} [{target.Index+1}] · {desired.Name} is out of stock in this scope. Swap pending.");continue;}
    current=trialQuantities;ids=trialIds;plan.Moves.AddRange(batch);remaining.Remove(target);
   }
  } while(remaining.Count>0&&remaining.Count<previousCount);
  // A target stays in remaining only after a failed swap or an empty fill, and both of those
  // record an entry in errors.
  foreach(var target in remaining) plan.Issues.Add(errors[target]);
  // Clearing pass over in-scope slots that want nothing and still hold stock. Stock of an unknown,
  // unavailable or uncategorized product is reported rather than moved.
  foreach(var source in sorted.Where(x=>x.InScope&&!x.IsDepot&&!x.Locked&&!usedForReturn.Contains(x)&&x.DesiredProduct<0&&current[x.Id]>0)) { Product p;if(!products.TryGetValue(ids[source.Id],out p)||!p.Available||p.Category<0){plan.Issues.Add(source.Id+InterfaceLanguage.T(" · produto sem categoria, desconhecido ou bloqueado.", " · product uncategorized, unknown or locked."));continue;}
   // Stock the slot accepts stays where it is. Other stock goes to slots indexed under its
   // category and equipment, excluding buffers, and units without room are reported.
   if(!source.Accepts(p)) {int remainder=Distribute(source,p,(destinations.TryGetValue((p.Category,p.Equipment),out var d)?d:(IEnumerable<Slot>)Array.Empty<Slot>()).Where(slot=>!usedForBuffer.Contains(slot)),current,ids,plan.Moves);if(remainder>0)plan.Issues.Add(InterfaceLanguage.T($"{source.Id} · {remainder} un. de {p.Name} permanecem na origem por falta de destino.", $"{source.Id} · {remainder} units of {p.Name} remain at the source because there is no destination."));}
  }
  return plan;
 }
 /// <summary>
 /// Gives target the desired product from a donor, parking target's stock in empty buffers until
 /// the donor is emptied. Buffer moves are found by index, so moves must be empty on entry. Returns
 /// false, with no moves added, when no donor fits.
 /// </summary>
 static bool TrySwap(Slot[] slots,Slot target,Product desired,Product previous,Dictionary<string,int> quantities,Dictionary<string,int> ids,List<Move> moves,out Slot donor) {
  int outgoing=quantities[target.Id]; int targetCapacity=target.Capacity(desired);
  // Buffers are empty, unlocked, non-depot slots with no product and no desired product that can
  // hold previous; the largest come first.
  var buffers=slots.Where(s=>!ReferenceEquals(s,target)&&!s.IsDepot&&!s.Locked&&s.DesiredProduct<0&&quantities[s.Id]==0&&ids[s.Id]<0&&s.Capacity(previous)>0).Select(s=>new{Slot=s,Capacity=s.Capacity(previous)}).OrderByDescending(b=>b.Capacity).ThenBy(b=>b.Slot.Id,StringComparer.Ordinal).ToArray();
  var bufferSpace=buffers.Sum(b=>(long)b.Capacity);
  var oldBoxes=DepotBoxes(slots,previous.Id,quantities,ids).ToArray();
  var newBoxes=DepotBoxes(slots,desired.Id,quantities,ids).ToArray();
  var oldSpace=oldBoxes.Sum(s=>(long)s.BoxCapacity-quantities[s.Id]);
  var newSpace=newBoxes.Sum(s=>(long)s.BoxCapacity-quantities[s.Id]);
  // A donor qualifies only if the share of target stock it takes back fits in the buffers, the
  // rest fits in old boxes, and its stock beyond target capacity fits in new boxes. The least
  // depot overflow wins, then a donor that wants previous, then a fuller one.
  donor=slots.Where(s=>s.InScope&&!s.IsDepot&&!ReferenceEquals(s,target)&&!s.Locked&&(s.DesiredProduct<0||s.DesiredProduct==previous.Id)&&ids[s.Id]==desired.Id&&quantities[s.Id]>0&&s.Capacity(previous)>0&&Math.Min(outgoing,s.Capacity(previous))<=bufferSpace&&outgoing-Math.Min(outgoing,s.Capacity(previous))<=oldSpace&&quantities[s.Id]-Math.Min(quantities[s.Id],targetCapacity)<=newSpace).OrderBy(s=>(long)Math.Max(0,outgoing-s.Capacity(previous))+Math.Max(0,quantities[s.Id]-targetCapacity)).ThenByDescending(s=>s.DesiredProduct==previous.Id).ThenByDescending(s=>quantities[s.Id]).ThenBy(s=>s.Id,StringComparer.Ordinal).FirstOrDefault();
  if(donor==null)return false;
  // Example: the target holds 10 of previous with capacity 8 for desired. The donor holds 12 and
  // takes 6 of previous. So 6 go to buffers, 4 to old boxes, 4 of the donor's stock to new boxes,
  // 8 into the target, then 6 back to the donor.
  int sent=Math.Min(outgoing,donor.Capacity(previous)); int bufferRemaining=sent;
  foreach(var buffer in buffers){int accepted=Math.Min(buffer.Capacity,bufferRemaining);if(accepted==0)break;AddMove(target,buffer.Slot,previous,accepted,quantities,ids,moves,MovePurpose.SwapBuffer);bufferRemaining-=accepted;}
  // The buffer moves occupy indices 0 to returned-1.
  int returned=moves.Count;
  StoreExcess(target,previous,outgoing-sent,oldBoxes,quantities,ids,moves);
  int incoming=Math.Min(quantities[donor.Id],targetCapacity);
  StoreExcess(donor,desired,quantities[donor.Id]-incoming,newBoxes,quantities,ids,moves);
  AddMove(donor,target,desired,incoming,quantities,ids,moves,MovePurpose.SwapTarget);
  // Each buffer is emptied fully into the donor, which has already sent all its own stock away.
  for(int i=0;i<returned;i++){var from=moves[i].To;AddMove(from,donor,previous,quantities[from.Id],quantities,ids,moves,MovePurpose.SwapReturn);}
  moves[moves.Count-1].EndsSwap=true;
  return true;
 }
 /// <summary>
 /// Lists only boxes already holding the product that still have room, fullest first.
 /// </summary>
 static IEnumerable<Slot> DepotBoxes(Slot[] slots,int productId,Dictionary<string,int> quantities,Dictionary<string,int> ids) { return slots.Where(s=>s.IsDepot&&!s.Locked&&ids[s.Id]==productId&&quantities[s.Id]>=0&&quantities[s.Id]<s.BoxCapacity).OrderByDescending(s=>quantities[s.Id]).ThenBy(s=>s.Id,StringComparer.Ordinal); }
 /// <summary>
 /// Stops at the first box that accepts nothing, such as once amount reaches zero. Any amount left
 /// unplaced is dropped without a report.
 /// </summary>
 static void StoreExcess(Slot from,Product product,int amount,IEnumerable<Slot> boxes,Dictionary<string,int> quantities,Dictionary<string,int> ids,List<Move> moves){foreach(var box in boxes){int accepted=Math.Min(box.BoxCapacity-quantities[box.Id],amount);if(accepted==0)return;AddMove(from,box,product,accepted,quantities,ids,moves,MovePurpose.Depot);amount-=accepted;}}
 /// <summary>
 /// Returns the quantity left at source. Slots wanting the product come first, then higher
 /// Priority, then those already holding it, then more room. Room is measured before any move.
 /// </summary>
 static int Distribute(Slot source,Product product,IEnumerable<Slot> eligible,Dictionary<string,int> quantities,Dictionary<string,int> ids,List<Move> moves) {
  foreach(var x in eligible.Where(slot=>!ReferenceEquals(slot,source)&&slot.CanPlace(product,ids[slot.Id],quantities[slot.Id],false)).Select(slot=>new{Slot=slot,Room=slot.Capacity(product)-quantities[slot.Id]}).OrderByDescending(y=>y.Slot.DesiredProduct==product.Id).ThenByDescending(y=>y.Slot.Priority).ThenByDescending(y=>ids[y.Slot.Id]==product.Id).ThenByDescending(y=>y.Room).ThenBy(y=>y.Slot.Id,StringComparer.Ordinal)) {int amount=Math.Min(x.Room,quantities[source.Id]);if(amount==0)break;AddMove(source,x.Slot,product,amount,quantities,ids,moves);}
  return quantities[source.Id];
 }
 /// <summary>
 /// An emptied source has its product id reset to -1, and the target takes the moved product's id.
 /// </summary>
 static void AddMove(Slot source,Slot target,Product product,int amount,Dictionary<string,int> quantities,Dictionary<string,int> ids,List<Move> moves,MovePurpose purpose=MovePurpose.Standard) { moves.Add(new Move{From=source,To=target,Product=product,Quantity=amount,Purpose=purpose}); quantities[source.Id]-=amount;if(quantities[source.Id]==0)ids[source.Id]=-1; quantities[target.Id]+=amount;ids[target.Id]=product.Id; }
 static string Fingerprint(IEnumerable<Slot> slots, IReadOnlyDictionary<int, Product> products) {
  var text=new StringBuilder();
  // Invariant culture and the R format keep the text culture-independent, and sorted, deduplicated
  // categories make their order irrelevant.
  foreach(var s in slots) text.AppendFormat(CultureInfo.InvariantCulture,"{0}:{1}:{2}:{3}:{4}:{5}:{6:R}:{7:R}:{8:R}:{9:R}:{10}:{11}:{12}:{13}:{14}:{15}:{16}:{17}\n",s.Id,s.ProductId,s.Quantity,s.Equipment,s.Locked,s.Priority,s.Length,s.Width,s.Height,s.MinimumVolume,string.Join(",",s.Categories.Distinct().OrderBy(i=>i)),s.DesiredProduct,s.InScope,s.IsDepot,s.BoxCapacity,s.MapOnly,s.MapSource,s.MapQuantity);
  foreach(var p in products.Values.OrderBy(p=>p.Id)) text.AppendFormat(CultureInfo.InvariantCulture,"{0}:{1}:{2}:{3}:{4}:{5:R}:{6:R}:{7:R}:{8:R}\n",p.Id,p.Category,p.Equipment,p.Available,p.Stackable,p.X,p.Y,p.Z,p.Price);
  // The hash is returned as dash-separated hex.
  using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())));
 }
}
}
