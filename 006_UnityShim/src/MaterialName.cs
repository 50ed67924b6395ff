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
}
