public enum MaterialName
{
	ConstantColour = 0,
	Blit = 1,
	TextureBlendThreshold = 2,
	TintTextureAdditive = 3,
	TintTextureAdditiveThreshold = 4,
	Font = 5,
	GrooveMagic = 6,
	BracketMagic = 7,
	CombineX = Blit,
	// The names the game uses, joined to the materials above by blending.
	SIMPLE = Blit,
	TEXTURED_NO_BLEND = Blit,
	ALPHA_BLEND = TextureBlendThreshold,
	COLOUR = ConstantColour,
	COLOUR_FX = GrooveMagic,
	SPECIAL_FX_A = BracketMagic,
	Screen = TintTextureAdditive,
	Opaque_Additive = TintTextureAdditiveThreshold,
}
