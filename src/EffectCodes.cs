/// <summary>
/// Holds seventeen integer constants under numbered names, each compiled into its callers as a
/// const. The suffix order does not follow the numeric order: EffectCode05 (671106058) is larger
/// than EffectCode07 (671089665), so the name order says nothing about which value is larger.
/// </summary>
internal class EffectCodes {
	public const int EffectCode01 = 671088640;

	public const int EffectCode02 = 671121921;

	public const int EffectCode03 = 671154690;

	public const int EffectCode04 = 671187459;

	public const int EffectCode05 = 671106058;

	public const int EffectCode06 = 671106300;

	public const int EffectCode07 = 671089665;

	public const int EffectCode08 = 671089917;

	public const int EffectCode09 = 671106057;

	public const int EffectCode10 = 671106055;

	public const int EffectCode11 = 671106053;

	public const int EffectCode12 = 671106054;

	public const int EffectCode13 = 671106052;

	public const int EffectCode14 = 671089666;

	public const int EffectCode15 = 671106056;

	public const int EffectCode16 = 671106051;

	public const int EffectCode17 = 671106302;
}
