/*
 * Paints banner sprites pixel by pixel. It draws five small shared shapes (soft dot, four-pointed
 * spark, gear, pair of glowing eyes, shimmer bar) and, for each special-round mode, a banner frame
 * and a round emblem coloured from SpecialRoundCatalog.GetMeta. Every getter builds its Texture2D
 * only on first use, turns it into a Sprite through FinishSprite, and stores it in a static field
 * or in a dictionary keyed by the mode's integer value. Later calls return that same Sprite. Each
 * cache check also tests for null, so a sprite that Unity reports as null, such as a destroyed
 * one, is drawn again and replaces the old entry.
 */
using UnityEngine;

namespace BoplAnimePack.SpecialRounds
{
	internal static class SpecialRoundBannerArt
	{
		/// <summary>
		/// Frame sprites keyed by (int)mode; an entry is overwritten whenever its sprite has to be
		/// rebuilt.
		/// </summary>
		private static readonly System.Collections.Generic.Dictionary<int, Sprite> FrameCache = new System.Collections.Generic.Dictionary<int, Sprite>();

		private static readonly System.Collections.Generic.Dictionary<int, Sprite> EmblemCache = new System.Collections.Generic.Dictionary<int, Sprite>();

		/// <summary>
		/// Lazily built single sprites, one per getter, null until that getter first runs.
		/// </summary>
		private static Sprite _softDot;

		private static Sprite _diamondSpark;

		private static Sprite _gearSprite;

		private static Sprite _ghostEyes;

		private static Sprite _shimmerBar;

		/// <summary>
		/// Shared last step for every generated texture. Apply must run after all SetPixel calls or
		/// the sprite shows none of the painted pixels. The pivot is centred, and world size is
		/// pixels divided by ppu.
		/// </summary>
		private static Sprite FinishSprite(Texture2D tex, float ppu = 100f)
		{
			// HideAndDontSave keeps the texture out of the hierarchy, out of saves and out of
			// unused-asset unloading, so it lives as long as the cache that holds it.
			tex.hideFlags = HideFlags.HideAndDontSave;
			tex.Apply();
			Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), ppu);
			sprite.hideFlags = HideFlags.HideAndDontSave;
			return sprite;
		}

		public static Sprite GetSoftDot()
		{
			if (_softDot != null)
			{
				return _softDot;
			}
			Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
			{
				filterMode = FilterMode.Bilinear
			};
			// 31.5 is the midpoint between pixel 0 and pixel 63, so the distance is 1 at the
			// middle of each side. At a corner pixel (0,0) the distance is about 1.41, so alpha is
			// 0; at the centre it is near 0, so alpha is near 1.
			float center = 31.5f;
			for (int row = 0; row < 64; row++)
			{
				for (int col = 0; col < 64; col++)
				{
					float distance = Mathf.Sqrt(((float)col - center) / center * (((float)col - center) / center) + ((float)row - center) / center * (((float)row - center) / center));
					float falloff = Mathf.Clamp01(1f - distance);
					// Squaring the falloff makes the fade toward the rim softer than a linear
					// ramp.
					texture.SetPixel(col, row, new Color(1f, 1f, 1f, falloff * falloff));
				}
			}
			return _softDot = FinishSprite(texture, 64f);
		}

		public static Sprite GetDiamondSpark()
		{
			if (_diamondSpark != null)
			{
				return _diamondSpark;
			}
			Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
			{
				filterMode = FilterMode.Bilinear
			};
			float center = 31.5f;
			for (int row = 0; row < 64; row++)
			{
				for (int col = 0; col < 64; col++)
				{
					float nx = Mathf.Abs(((float)col - center) / center);
					float ny = Mathf.Abs(((float)row - center) / center);
					// An exponent below 1 pinches the shape into a concave four-pointed star. At
					// nx 0.5 and ny 0 the shape value is about 0.683, giving falloff 0.317 and
					// alpha about 0.1.
					float shape = Mathf.Pow(nx, 0.55f) + Mathf.Pow(ny, 0.55f);
					float falloff = Mathf.Clamp01(1f - shape);
					texture.SetPixel(col, row, new Color(1f, 1f, 1f, falloff * falloff));
				}
			}
			return _diamondSpark = FinishSprite(texture, 64f);
		}

		public static Sprite GetGearSprite()
		{
			if (_gearSprite != null)
			{
				return _gearSprite;
			}
			Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false)
			{
				filterMode = FilterMode.Bilinear
			};
			float center = 63.5f;
			for (int row = 0; row < 128; row++)
			{
				for (int col = 0; col < 128; col++)
				{
					float nx = ((float)col - center) / center;
					float ny = ((float)row - center) / center;
					float radius = Mathf.Sqrt(nx * nx + ny * ny);
					float angle = Mathf.Atan2(ny, nx);
					// sin(10·angle) makes ten lobes around the circle. Where it exceeds 0.15 the
					// rim reaches out to 0.94 as a tooth; elsewhere it stops at 0.76.
					float outerRadius = ((Mathf.Sin(angle * 10f) > 0.15f) ? 0.94f : 0.76f);
					bool inRing = radius <= outerRadius && radius >= 0.44f;
					bool inHub = radius <= 0.24f;
					// |sin(2·angle)| is small near 0°, 90°, 180° and 270°, giving four spokes.
					// Their 0.2 to 0.48 span overlaps both the hub (up to 0.24) and the ring (from
					// 0.44), so they join the two.
					bool inSpoke = radius < 0.48f && radius > 0.2f && Mathf.Abs(Mathf.Sin(angle * 2f)) < 0.22f;
					if (inRing || inHub || inSpoke)
					{
						// A thin band within 0.05 of radius 0.62 is drawn at full brightness as a
						// highlight line; every other filled pixel uses 0.78.
						float shade = ((Mathf.Abs(radius - 0.62f) < 0.05f) ? 1f : 0.78f);
						texture.SetPixel(col, row, new Color(shade, shade, shade, 0.9f));
					}
					else
					{
						texture.SetPixel(col, row, Color.clear);
					}
				}
			}
			return _gearSprite = FinishSprite(texture, 128f);
		}

		public static Sprite GetGhostEyesSprite()
		{
			if (_ghostEyes != null)
			{
				return _ghostEyes;
			}
			Texture2D texture = new Texture2D(256, 96, TextureFormat.RGBA32, false)
			{
				filterMode = FilterMode.Bilinear
			};
			for (int row = 0; row < 96; row++)
			{
				float ny = ((float)row - 48f) / 48f;
				for (int col = 0; col < 256; col++)
				{
					float nx = ((float)col - 128f) / 128f;
					// Scaling ny by 1.6 flattens each eye. Its radius is about 0.24·128 ≈ 31 px
					// wide but only 0.15·48 ≈ 7 px tall, and the eyes sit at nx ±0.42, about 54 px
					// either side of centre.
					float leftDistance = Vector2.Distance(new Vector2(nx, ny * 1.6f), new Vector2(-0.42f, 0f));
					float rightDistance = Vector2.Distance(new Vector2(nx, ny * 1.6f), new Vector2(0.42f, 0f));
					float distance = Mathf.Min(leftDistance, rightDistance);
					if (distance < 0.24f)
					{
						float falloff = Mathf.Clamp01(1f - distance / 0.24f);
						// Inside 0.08 the pupil is opaque white; the rest of the eye is red with a
						// squared alpha fade out to 0.24.
						Color color = ((distance < 0.08f) ? Color.white : new Color(1f, 0.14f, 0.2f, falloff * falloff));
						texture.SetPixel(col, row, color);
					}
					else
					{
						texture.SetPixel(col, row, Color.clear);
					}
				}
			}
			return _ghostEyes = FinishSprite(texture, 100f);
		}

		public static Sprite GetShimmerBar()
		{
			if (_shimmerBar != null)
			{
				return _shimmerBar;
			}
			Texture2D texture = new Texture2D(64, 16, TextureFormat.RGBA32, false)
			{
				filterMode = FilterMode.Bilinear
			};
			for (int row = 0; row < 16; row++)
			{
				for (int col = 0; col < 64; col++)
				{
					// The sine runs from 0 at column 0, to 1 at the middle, to 0 at column 63.
					// Alpha is therefore wave²·0.72, peaking at 0.72 and identical on every row.
					float wave = Mathf.Sin((float)col / 63f * Mathf.PI);
					texture.SetPixel(col, row, new Color(1f, 1f, 1f, wave * wave * 0.72f));
				}
			}
			return _shimmerBar = FinishSprite(texture, 64f);
		}

		public static Sprite GetFrameSprite(SpecialRoundType mode)
		{
			int key = (int)mode;
			Sprite cached;
			// The null test also catches a cached sprite that Unity reports as destroyed, so the
			// frame is repainted.
			if (FrameCache.TryGetValue(key, out cached) && cached != null)
			{
				return cached;
			}
			SpecialRoundMeta meta = SpecialRoundCatalog.GetMeta(mode);
			Texture2D texture = new Texture2D(512, 144, TextureFormat.RGBA32, false)
			{
				filterMode = FilterMode.Bilinear
			};
			// Half extents of the 512×144 texture, measured from pixel centres; dx and dy are
			// pixel offsets from the middle.
			float halfWidth = 255.5f;
			float halfHeight = 71.5f;
			for (int row = 0; row < 144; row++)
			{
				float dy = (float)row - halfHeight;
				float ny = dy / halfHeight;
				for (int col = 0; col < 512; col++)
				{
					float dx = (float)col - halfWidth;
					float nx = dx / halfWidth;
					float absX = Mathf.Abs(dx);
					float absY = Mathf.Abs(dy);
					// For every outline style, edge is negative inside the shape, 0 on the outline
					// and positive outside. Pixels past each style's feather width are cleared,
					// and edgeAlpha fades those between 0 and that width.
					float edge;
					float edgeAlpha;
					Color color;
					if (mode == SpecialRoundType.Shadows || mode == SpecialRoundType.Conspiracy || mode == SpecialRoundType.Hunger)
					{
						// The wobble depends on both position and row, so the ragged outline
						// shifts along each side. The rectangle is inset 14 and 12 px with an 8 px
						// feather.
						float wobble = 5.5f * Mathf.Sin(dx * 0.055f + ny * 3f) + 3.5f * Mathf.Cos(dy * 0.14f - nx * 7f);
						edge = Mathf.Max(absX - (halfWidth - 14f + wobble), absY - (halfHeight - 12f + wobble * 0.65f));
						if (edge > 8f)
						{
							texture.SetPixel(col, row, Color.clear);
							continue;
						}
						edgeAlpha = ((edge > 0f) ? Mathf.Clamp01(1f - edge / 8f) : 1f);
					}
					else if (mode == SpecialRoundType.Mercenaries || mode == SpecialRoundType.OnePocket || mode == SpecialRoundType.Overdrive)
					{
						float chamfer = 22f;
						float edgeX = absX - (halfWidth - 8f);
						float edgeY = absY - (halfHeight - 8f);
						// The corner term equals absX + absY − 289 for this texture, a 45° cut.
						// Scaling by 0.707 (1/√2) turns it into a perpendicular distance. On the
						// top outline (absY 63.5) the cut begins at absX 225.5, 22 px before the
						// side edge.
						float corner = absX - (halfWidth - 8f - chamfer) + (absY - (halfHeight - 8f - chamfer)) - chamfer;
						edge = Mathf.Max(Mathf.Max(edgeX, edgeY), corner * 0.707f);
						if (edge > 2f)
						{
							texture.SetPixel(col, row, Color.clear);
							continue;
						}
						edgeAlpha = ((edge > 0f) ? Mathf.Clamp01(1f - edge / 2f) : 1f);
					}
					else if (mode == SpecialRoundType.Chaos)
					{
						// row / 9 is integer division, grouping rows into bands of 9. Every third
						// band swings the side edges by up to 6 px, the others by up to 3 px the
						// other way, which gives a horizontal glitch offset.
						float jitter = ((row / 9 % 3 == 0) ? 6f : (-3f)) * Mathf.Sin((float)row * 0.21f);
						float edgeX = Mathf.Abs(dx + jitter) - (halfWidth - 10f);
						float edgeY = absY - (halfHeight - 8f);
						edge = Mathf.Max(edgeX, edgeY);
						if (edge > 2.5f)
						{
							texture.SetPixel(col, row, Color.clear);
							continue;
						}
						edgeAlpha = ((edge > 0f) ? Mathf.Clamp01(1f - edge / 2.5f) : 1f);
					}
					else
					{
						// Rounded rectangle: the distance from the rectangle inset by cornerRadius
						// + 6, minus cornerRadius. The enum's zero value gets rounder 26 px
						// corners; other modes falling here get 18.
						float cornerRadius = ((mode == default(SpecialRoundType)) ? 26f : 18f);
						float outsideX = Mathf.Max(absX - (halfWidth - cornerRadius - 6f), 0f);
						float outsideY = Mathf.Max(absY - (halfHeight - cornerRadius - 6f), 0f);
						edge = Mathf.Sqrt(outsideX * outsideX + outsideY * outsideY) - cornerRadius;
						if (edge > 2.5f)
						{
							texture.SetPixel(col, row, Color.clear);
							continue;
						}
						edgeAlpha = ((edge > 0f) ? Mathf.Clamp01(1f - edge / 2.5f) : 1f);
					}
					// Texture row 0 is the bottom, so positive ny is higher and the fill brightens
					// toward the top. It is 0.55 at the centre, 0.85 at top centre and 0.67 at the
					// top corners, blended between 0.72× and 1.18× BgColor.
					float gradient = Mathf.Clamp01(0.55f + ny * 0.3f - Mathf.Abs(nx) * 0.18f);
					color = Color.Lerp(meta.BgColor * 0.72f, meta.BgColor * 1.18f, gradient);
					// Multiplying a Color scales alpha too, so alpha is reset to BgColor's own.
					color.a = meta.BgColor.a;
					if (mode == SpecialRoundType.AnimeMirror)
					{
						if (Mathf.Abs(Mathf.Sin((nx * 3.8f + ny * 1.6f) * Mathf.PI)) > 0.9f)
						{
							color = Color.Lerp(color, Color.white, 0.14f);
						}
					}
					else if (mode == SpecialRoundType.OnePocket || mode == SpecialRoundType.Mercenaries)
					{
						if (col % 16 == 0 || row % 16 == 0)
						{
							color = Color.Lerp(color, meta.PrimaryColor, 0.06f);
						}
					}
					else if (mode == SpecialRoundType.Chaos)
					{
						if (row % 4 == 0)
						{
							color = Color.Lerp(color, meta.SecondaryColor, 0.09f);
						}
					}
					else if (mode == SpecialRoundType.Shadows)
					{
						float mist = 0.5f + 0.5f * Mathf.Sin(nx * 9f + ny * 5f) * Mathf.Cos(nx * 5f - ny * 8f);
						Color shadowTint = new Color(0.18f, 0.06f, 0.14f, 0.92f);
						color = Color.Lerp(color, shadowTint, mist * 0.25f);
					}
					// The outermost 5.5 px inside the outline become a solid border. A thinner
					// line, 8 to 10.5 px in, is pulled 70% toward SecondaryColor. The pattern
					// overlays above never reach these bands.
					if (edge > -5.5f)
					{
						Color borderColor = meta.PrimaryColor;
						if (mode == SpecialRoundType.Chaos && Mathf.Abs(nx) > 0.35f)
						{
							// In Chaos the outer thirds of the border split colours: right side
							// Secondary, left side Primary.
							borderColor = ((nx > 0f) ? meta.SecondaryColor : meta.PrimaryColor);
						}
						else if (mode == SpecialRoundType.KingOfBopls || mode == SpecialRoundType.TickTockKQ)
						{
							// The border goes from PrimaryColor at mid-height to SecondaryColor at
							// the top and bottom edges.
							borderColor = Color.Lerp(meta.PrimaryColor, meta.SecondaryColor, Mathf.Abs(ny));
						}
						color = borderColor;
					}
					else if (edge > -10.5f && edge < -8f)
					{
						color = Color.Lerp(color, meta.SecondaryColor, 0.7f);
					}
					// Corner patches about 222+ px from centre horizontally and 44+ px vertically,
					// kept 2 to 16 px inside the outline. They overlap part of the border.
					if (Mathf.Abs(nx) > 0.87f && Mathf.Abs(ny) > 0.62f && edge < -2f && edge > -16f)
					{
						bool accentCorners = mode == SpecialRoundType.KingOfBopls || mode == SpecialRoundType.Mercenaries || mode == SpecialRoundType.Conspiracy;
						if (accentCorners)
						{
							color = Color.Lerp(color, meta.PrimaryColor, 0.55f);
						}
					}
					// Applied last so every fill, border and accent fades together across the
					// feather band.
					color.a *= edgeAlpha;
					texture.SetPixel(col, row, color);
				}
			}
			// Default 100 ppu makes the frame 5.12 × 1.44 world units.
			Sprite sprite = FinishSprite(texture);
			FrameCache[key] = sprite;
			return sprite;
		}

		public static Sprite GetEmblemSprite(SpecialRoundType mode)
		{
			int key = (int)mode;
			Sprite cached;
			if (EmblemCache.TryGetValue(key, out cached) && cached != null)
			{
				return cached;
			}
			SpecialRoundMeta meta = SpecialRoundCatalog.GetMeta(mode);
			Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false)
			{
				filterMode = FilterMode.Bilinear
			};
			float center = 63.5f;
			for (int row = 0; row < 128; row++)
			{
				float ny = ((float)row - center) / center;
				for (int col = 0; col < 128; col++)
				{
					float nx = ((float)col - center) / center;
					float radius = Mathf.Sqrt(nx * nx + ny * ny);
					float angle = Mathf.Atan2(ny, nx);
					// Emblem layers from the outside in: clear beyond 0.96, a PrimaryColor rim
					// from 0.8, a SecondaryColor ring from 0.72, then darkened BgColor at alpha
					// 0.92. A matching shape overwrites any of these.
					if (radius > 0.96f)
					{
						texture.SetPixel(col, row, Color.clear);
						continue;
					}
					Color pixel = new Color(meta.BgColor.r * 0.9f, meta.BgColor.g * 0.9f, meta.BgColor.b * 0.9f, 0.92f);
					if (radius > 0.8f)
					{
						pixel = meta.PrimaryColor;
					}
					else if (radius > 0.72f)
					{
						pixel = meta.SecondaryColor;
					}
					bool inShape = false;
					Color shapeColor = Color.white;
					// Each case sets inShape and shapeColor for its mode's symbol; modes without a
					// case fall to the petal flower under default.
					switch (mode)
					{
					case SpecialRoundType.KingOfBopls:
					{
						// |cos(4.4·nx)| sets the crown points. At nx 0 the top is at 0.23; at nx
						// ±0.357 the cosine is near 0, so the valley drops to −0.35, just above
						// the −0.38 base.
						float crownTop = -0.35f + 0.58f * Mathf.Abs(Mathf.Cos(nx * 4.4f));
						inShape = Mathf.Abs(nx) < 0.58f && ny > -0.38f && ny < crownTop;
						shapeColor = meta.PrimaryColor;
						break;
					}
					case SpecialRoundType.OnePocket:
					{
						bool outerSquare = Mathf.Abs(nx) < 0.36f && Mathf.Abs(ny) < 0.36f;
						bool innerSquare = Mathf.Abs(nx) < 0.24f && Mathf.Abs(ny) < 0.24f;
						inShape = (outerSquare && !innerSquare) || radius < 0.12f;
						shapeColor = meta.PrimaryColor;
						break;
					}
					case SpecialRoundType.Chaos:
					{
						// |sin(4·angle)| has eight peaks, making an eight-pointed star. The sign
						// of the unsquared sine alternates the point colours between Primary and
						// Secondary.
						float starRadius = 0.26f + 0.36f * Mathf.Abs(Mathf.Sin(angle * 4f));
						inShape = radius < starRadius;
						shapeColor = ((Mathf.Sin(angle * 4f) > 0f) ? meta.PrimaryColor : meta.SecondaryColor);
						break;
					}
					case SpecialRoundType.Mercenaries:
					{
						bool onRing = Mathf.Abs(radius - 0.42f) < 0.08f;
						bool onCrosshair = (Mathf.Abs(nx) < 0.06f || Mathf.Abs(ny) < 0.06f) && radius < 0.62f && radius > 0.16f;
						inShape = onRing || onCrosshair || radius < 0.09f;
						shapeColor = meta.PrimaryColor;
						break;
					}
					case SpecialRoundType.Conspiracy:
					{
						float diagonalA = Mathf.Abs(nx - ny);
						float diagonalB = Mathf.Abs(nx + ny);
						inShape = (Mathf.Min(diagonalA, diagonalB) < 0.11f && radius < 0.54f) || Mathf.Abs(radius - 0.24f) < 0.06f;
						shapeColor = meta.SecondaryColor;
						break;
					}
					case SpecialRoundType.TickTockKQ:
					{
						bool inBody = radius < 0.4f;
						// The fuse is a 45° strip rising up and right from (0.12, 0.25), cut off
						// at radius 0.65. It is coloured SecondaryColor.
						bool onFuse = nx > 0.12f && ny > 0.25f && Mathf.Abs(ny - 0.25f - (nx - 0.12f)) < 0.08f && radius < 0.65f;
						bool inEyes = Vector2.Distance(new Vector2(nx, ny), new Vector2(-0.14f, 0.04f)) < 0.09f || Vector2.Distance(new Vector2(nx, ny), new Vector2(0.14f, 0.04f)) < 0.09f;
						inShape = (inBody && !inEyes) || onFuse;
						shapeColor = (onFuse ? meta.SecondaryColor : meta.PrimaryColor);
						break;
					}
					case SpecialRoundType.TimeGlitch:
					{
						bool onDial = Mathf.Abs(radius - 0.5f) < 0.07f;
						bool onHourHand = Mathf.Abs(nx) < 0.06f && ny >= 0f && ny < 0.4f;
						bool onMinuteHand = Mathf.Abs(ny) < 0.06f && nx >= 0f && nx < 0.3f;
						inShape = onDial || onHourHand || onMinuteHand;
						shapeColor = meta.PrimaryColor;
						break;
					}
					case SpecialRoundType.Shadows:
					{
						float leftEye = Vector2.Distance(new Vector2(nx, ny * 1.5f), new Vector2(-0.26f, 0f));
						float rightEye = Vector2.Distance(new Vector2(nx, ny * 1.5f), new Vector2(0.26f, 0f));
						float eyeDistance = Mathf.Min(leftEye, rightEye);
						inShape = eyeDistance < 0.18f;
						shapeColor = ((eyeDistance < 0.06f) ? Color.white : meta.PrimaryColor);
						break;
					}
					case SpecialRoundType.AnimeMirror:
					{
						float diamond = Mathf.Abs(nx) + Mathf.Abs(ny);
						// A thin slanted line along nx = 0.4·ny is left unfilled, splitting the
						// diamond; the halves take different colours by the sign of nx.
						bool onCrack = Mathf.Abs(nx - ny * 0.4f) < 0.045f;
						inShape = diamond < 0.58f && !onCrack;
						shapeColor = ((nx > 0f) ? meta.PrimaryColor : meta.SecondaryColor);
						break;
					}
					case SpecialRoundType.Hunger:
					{
						// The ring at 0.46 is kept only where sin(5·angle) > −0.35, leaving five
						// gaps like teeth.
						bool onJaw = Mathf.Abs(radius - 0.46f) < 0.09f && Mathf.Sin(angle * 5f) > -0.35f;
						bool inCore = radius < 0.24f;
						inShape = onJaw || inCore;
						shapeColor = ((radius < 0.24f) ? meta.SecondaryColor : meta.PrimaryColor);
						break;
					}
					case SpecialRoundType.Overdrive:
					{
						// Two bars slanted by −0.42·ny are centred at nx +0.18 (upper half) and
						// −0.18 (lower half). The jump at ny 0 forms the zigzag of a bolt.
						bool upperBolt = ny >= 0f && Mathf.Abs(nx - (0.18f - ny * 0.42f)) < 0.16f && ny < 0.58f;
						bool lowerBolt = ny < 0f && Mathf.Abs(nx - (-0.18f - ny * 0.42f)) < 0.16f && ny > -0.58f;
						inShape = upperBolt || lowerBolt;
						shapeColor = ((ny > 0f) ? meta.SecondaryColor : meta.PrimaryColor);
						break;
					}
					case SpecialRoundType.KingOfTheHill:
					{
						bool inHill = ny < 0.18f - Mathf.Abs(nx) * 0.95f && ny > -0.52f;
						bool onPole = Mathf.Abs(nx) < 0.05f && ny >= 0.12f && ny < 0.62f;
						bool inFlag = nx > 0.04f && nx < 0.44f && ny > 0.34f && ny < 0.6f;
						inShape = inHill || onPole || inFlag;
						// Where parts overlap, the flag colour wins over the white pole, and the
						// pole wins over the hill.
						shapeColor = (inFlag ? meta.PrimaryColor : (onPole ? Color.white : meta.SecondaryColor));
						break;
					}
					default:
					{
						float petalRadius = 0.24f + 0.32f * Mathf.Abs(Mathf.Cos(angle * 2.5f));
						inShape = radius < petalRadius;
						shapeColor = meta.PrimaryColor;
						break;
					}
					}
					if (inShape)
					{
						pixel = shapeColor;
					}
					texture.SetPixel(col, row, pixel);
				}
			}
			// 128 ppu makes the emblem exactly one world unit across.
			Sprite sprite = FinishSprite(texture, 128f);
			EmblemCache[key] = sprite;
			return sprite;
		}
	}
}
