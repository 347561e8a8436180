/*
 * Reads and writes fields at fixed offsets inside the game's ped and player structures, and turns
 * weapon and bone numbers into display names. Every unsafe helper first gets the entity's address
 * through the MemoryAddress extensions, which use reflection on a non-public property. It then
 * checks that address against HitMarker.BaseAddress and returns a sentinel instead of
 * dereferencing when the check fails. The Reset methods overwrite the same fields that
 * LastDamageWeapon and LastDamagedBy read. The weapon byte from LastDamageWeapon and the bone from
 * GetLastDamagedBone are the values the two GetName overloads switch on.
 */
using GTA;
using GTA.Native;
using System.Reflection;

public static class MemoryReflection
{
    /// <summary>
    /// Returns the entity's address as an int by reading the type's non-public instance property
    /// named MemoryAddress, or 0 when no such property exists.
    /// </summary>
    public static int MemoryAddress(this Vehicle vehicle)
    {
        // The property is looked up again on every call rather than cached, so each memory helper
        // below pays one reflection lookup per use.
        PropertyInfo pMemoryAddress = typeof(Vehicle).GetProperty("MemoryAddress", BindingFlags.NonPublic | BindingFlags.Instance);
        if (pMemoryAddress == null)
            return 0;
        // The result must be a boxed int for this unboxing cast, or it throws
        // InvalidCastException. The null argument means the property takes no index.
        return ((int)pMemoryAddress.GetValue(vehicle, null));
    }

    /// <summary>
    /// Same lookup as the Vehicle overload, applied to Ped; the helpers below get their base
    /// address from it.
    /// </summary>
    public static int MemoryAddress(this Ped ped)
    {
        PropertyInfo pMemoryAddress = typeof(Ped).GetProperty("MemoryAddress", BindingFlags.NonPublic | BindingFlags.Instance);
        if (pMemoryAddress == null)
            return 0;
        return ((int)pMemoryAddress.GetValue(ped, null));
    }

    /// <summary>
    /// Follows two levels of memory from the local player's character: it reads the int stored at
    /// offset 0x228, then treats that int as an address and reads the int at offset 0x540 from it.
    /// </summary>
    public static unsafe int TimesHurtPeds()
    {
        int CPed = GTA.Game.LocalPlayer.Character.MemoryAddress();
        if (CPed <= HitMarker.BaseAddress)
            return -1;
        int CPlayerInfo = *(int*)(CPed + 0x228);
        // The value read at 0x228 is used as an address, so it gets the same threshold check
        // before the second read. Otherwise the method would dereference whatever number happens
        // to be stored there.
        if (CPlayerInfo <= HitMarker.BaseAddress)
            return -1;
        return *(int*)(CPlayerInfo + 0x540);
    }

    /// <summary>
    /// Returns -1 when the ped's address fails the check, which is also the value
    /// ResetLastDamageWeapon stores.
    /// </summary>
    public static unsafe int LastDamageWeapon(this Ped ped)
    {
        int BaseAddress = ped.MemoryAddress();
        if (BaseAddress <= HitMarker.BaseAddress)
            return -1;
        // Reads a single signed byte and widens it to int with sign extension, so a stored 0xFF
        // comes back as -1 and not 255.
        return *(sbyte*)(BaseAddress + 0x1EC);
    }

    /// <summary>
    /// Returns -100 as its failure sentinel rather than -1.
    /// </summary>
    public static unsafe int GetMaxHealth(this Ped ped)
    {
        int BaseAddress = ped.MemoryAddress();
        if (BaseAddress <= HitMarker.BaseAddress)
            return -100;
        // The field is a float and the cast truncates toward zero, so a stored 200.9 returns 200.
        return (int)*(float*)(BaseAddress + 0xA94);
    }

    /// <summary>
    /// True only when the ped's address, the int stored at its offset 0x1E4, and the other ped's
    /// address all pass the threshold check and the stored int equals the other ped's address. Any
    /// failed check yields false. Unlike the readers above, this uses strict less-than, so an
    /// address equal to HitMarker.BaseAddress passes.
    /// </summary>
    public static unsafe bool LastDamagedBy(this Ped ped, Ped otherPed)
    {
        int BaseAddress = ped.MemoryAddress();
        if (BaseAddress < HitMarker.BaseAddress)
            return false;
        // The value at 0x1E4 is only compared as a number and never dereferenced.
        int LastDamageEntity = *(int*)(BaseAddress + 0x1E4);
        int OtherBaseAddress = otherPed.MemoryAddress();
        if (LastDamageEntity < HitMarker.BaseAddress)
            return false;
        if (OtherBaseAddress < HitMarker.BaseAddress)
            return false;
        if (LastDamageEntity == OtherBaseAddress)
            return true;
        return false;
    }

    /// <summary>
    /// Same comparison as the Ped overload, but matched against a vehicle's address, using the same
    /// offset 0x1E4.
    /// </summary>
    public static unsafe bool LastDamagedBy(this Ped ped, Vehicle vehicle)
    {
        int BaseAddress = ped.MemoryAddress();
        if (BaseAddress < HitMarker.BaseAddress)
            return false;
        int LastDamageEntity = *(int*)(BaseAddress + 0x1E4);
        int OtherBaseAddress = vehicle.MemoryAddress();
        if (LastDamageEntity < HitMarker.BaseAddress)
            return false;
        if (OtherBaseAddress < HitMarker.BaseAddress)
            return false;
        if (LastDamageEntity == OtherBaseAddress)
            return true;
        return false;
    }

    /// <summary>
    /// Clears the int at offset 0x1E4 that both LastDamagedBy overloads compare. Afterwards, those
    /// methods compare 0 against the other entity's address.
    /// </summary>
    public static unsafe void ResetLastDamageEntity(this Ped ped)
    {
        int BaseAddress = ped.MemoryAddress();
        if (BaseAddress < HitMarker.BaseAddress)
            return;
        int* LastDamageEntity = (int*)(BaseAddress + 0x1E4);
        *LastDamageEntity = 0;
    }

    /// <summary>
    /// Writes -1 into the byte that LastDamageWeapon reads. The offset 492 is the decimal form of
    /// 0x1EC, so the two methods touch the same field.
    /// </summary>
    public static unsafe void ResetLastDamageWeapon(this Ped ped)
    {
        int BaseAddress = ped.MemoryAddress();
        if (BaseAddress < HitMarker.BaseAddress)
            return;
        sbyte* LastDamageWeapon = ((sbyte*)(BaseAddress + 492));
        *LastDamageWeapon = -1;
    }

    /// <summary>
    /// Asks the game through a native call which bone of the ped was last damaged, and returns it
    /// as a Bone value.
    /// </summary>
    public static Bone GetLastDamagedBone(this Ped ped)
    {
        // The Pointer is typed as int so the native call can write an int into it.
        GTA.Native.Pointer bone = new GTA.Native.Pointer(typeof(int));
        Function.Call("GET_CHAR_LAST_DAMAGE_BONE", ped, bone);

        // The explicit conversion reads the int written by the native call. That number is then
        // cast to Bone without range checking, so a value the enum does not name still comes back
        // as a Bone.
        return (Bone)(int)bone;
    }

    /// <summary>
    /// Maps a bone to a short body-part label for display.
    /// </summary>
    public static string GetName(this Bone bone)
    {
        // Bones without a case, including any number that GetLastDamagedBone returned outside the
        // listed members, fall through the switch and return this empty string.
        string str = "";

        switch (bone)
        {
            case Bone.FB_BODY_ROOT:
                str = "Body";
                     break; 
           case Bone.FB_L_BREAST:
                str = "Chest";
                     break; 
           case Bone.FB_L_THIGH:
                str = "Left Thigh";
                     break; 
           case Bone.FB_L_CALF:
                str = "Left Calf";
                     break; 
           case Bone.FB_L_FOOT:
                str = "Left Foot";
                     break; 
           // Toe bones share the foot label, so a hit on a toe and a hit on a foot read the same.
           case Bone.FB_L_TOE0:
                str = "Left Foot";
                     break;
           case Bone.FB_NECK:
                str = "Neck";
                     break; 
           case Bone.FB_PELVIS:
                str = "Pelvis";
                     break; 
           case Bone.FB_R_THIGH:
                str = "Right Thigh";
                     break; 
           case Bone.FB_R_CALF:
                str = "Right Calf";
                     break; 
           case Bone.FB_R_FOOT:
                str = "Right Foot";
                     break; 
           case Bone.FB_R_TOE0:
                // The right toe is folded into "Right Foot", matching the left side.
                str = "Right Foot";
                     break; 
           case Bone.FB_SKEL_HEAD:
                str = "Head";
                     break; 
           case Bone.Fb_L_Clavicle:
                str = "Left Clavicle";
                     break; 
           case Bone.FB_L_Upperarm:
                str = "Left Upperarm";
                     break; 
           case Bone.FB_L_Forearm:
                str = "Left Forearm";
                     break; 
           case Bone.FB_L_Hand:
                str = "Left Hand";
                     break; 
           case Bone.FB_R_Clavicle:
                str = "Right Clavicle";
                     break; 
           case Bone.FB_R_Upperarm:
                str = "Right Upperarm";
                     break; 
           case Bone.FB_R_Forearm:
                str = "Right Forearm";
                     break; 
           case Bone.FB_R_Hand:
                str = "Right Hand";
                     break; 
           case Bone.FB_BLADDER:
                str = "Bladder";
                     break; 
           case Bone.FB_INTESTINE:
                str = "Intestines";
                     break; 
           case Bone.FB_STOMACH:
                str = "Stomach";
                     break;
        }

        return str; 
    }

    /// <summary>
    /// Maps the weapon number to a display name by switching on its int value, so it accepts
    /// numbers the Weapon enum may not name, such as those read from LastDamageWeapon.
    /// </summary>
    public static string GetName(this Weapon weapon)
    {
        string str = "";

        switch ((int)weapon)
        {
            // Both -1 and 0 give "Bare Hands". The -1 sentinel from LastDamageWeapon and
            // ResetLastDamageWeapon therefore shows as unarmed rather than as an empty string.
            case -1:
                    str = "Bare Hands";
                     break; 
            case 0:
                    str = "Bare Hands";
                     break; 
            case 1:
                    str = "Baseball Bat"; 
                     break;
            case 2:
                    str = "Pool Cue";
                     break; 
            case 3:
                    str = "Knife"; 
                     break;
            case 4:
                    str = "Grenade";
                     break; 
            case 5:
                    str = "Fire Bomb"; 
                     break;
            case 6:
                    str = "Rocket"; 
                     break;
            case 7:
                    str = "Glock";
                     break; 
            case 8:
                    str = "Ghost Pistol";
                     break; 
            case 9:
                    str = "Desert Eagle";
                     break; 
            case 10:
                    str = "Stakeout";
                     break; 
            case 11:
                    str = "Remington 1100";
                     break; 
            case 12:
                    str = "Micro-Uzi";
                     break;
            case 13:
                    str = "MP10"; 
                     break; 
            case 14:
                    str = "AK47"; 
                     break;
            case 15:
                    str = "M4A1"; 
                     break;
            case 16:
                    str = "PSG-1";
                     break; 
            case 17:
                    str = "M40A1"; 
                     break; 
            case 18:
                    str = "Rocket-Propelled Grenade";  
                     break;
            case 19:
                    str = "Flamethrower"; 
                     break;
            case 20:
                    str = "Minigun";
                     break; 
            case 21:
                    str = "Grenade Launcher";  
                     break;
            case 22:
                    str = "Street Sweeper"; 
                     break;
            case 23:
                    // Several unrelated numbers share this label; callers cannot tell them apart
                    // from the returned string.
                    str = "Mysterious Forces"; 
                     break;
            case 24:
                    str = "Pool Cue"; 
                     break;
            case 25:
                    str = "Mysterious Forces"; 
                     break;
            case 26:
                    str = "Sawn-Off Shotgun"; 
                     break;
            case 27:
                    str = "CZ75"; 
                     break;
            case 28:
                    str = "Pipe Bomb"; 
                     break;
            case 29:
                    str = "AMT Automag";
                     break; 
            case 30:
                    str = "FRAG-12"; 
                     break; 
            case 31:
                    str = "AA-12"; 
                     break; 
            case 32:
                    str = "FN P90"; 
                     break; 
            case 33:
                    str = "Golden Uzi";
                     break; 
            case 34:
                    str = "M-249";
                     break; 
            case 35:
                    str = "DSR-1"; 
                     break; 
            case 36:
                    str = "Suspicious Blinking Box";
                     break;
            case 37:
                    str = "Mysterious Forces";
                     break; 
            case 38:
                    str = "Mysterious Forces";
                     break; 
            case 39:
                    str = "Mysterious Forces";
                     break;
            case 40:
                    str = "Mysterious Forces";
                     break;
            case 41:
                    str = "Parachute";
                     break; 
            case 42:
                    str = "Mysterious Forces";
                     break; 
            case 43:
                    str = "Mysterious Forces";
                     break; 
            case 44:
                    str = "Mysterious Forces";
                     break; 
            case 45:
                    str = "Mysterious Forces";
                     break; 
            case 46:
                    str = "Thrown Object";
                     break;
            case 47:
                    str = "Mysterious Forces";
                     break; 
            case 48:
                    str = "Armor";
                     break; 
            case 49:
                    str = "Bumper"; 
                     break; 
            case 50:
                    str = "Tire"; 
                     break; 
            case 51:
                    str = "Explosion";
                     break;
            case 52:
                    str = "Drive-By Shooting";
                     break; 
            case 53:
                    // Numbers 53 and 54 share this label, just as 2 and 24 share "Pool Cue".
                    str = "Stupidity"; 
                     break; 
            case 54:
                    str = "Stupidity"; 
                     break; 
            case 55:
                    str = "Mysterious Forces";
                     break;
            case 56:
                    str = "Mysterious Forces";
                     break; 
            case 57:
                    str = "Mysterious Forces";
                     break; 
        }

        // Numbers below -1 or above 57 match no case, so the result stays the empty string set at
        // the start.
        return str; 
    }
}
