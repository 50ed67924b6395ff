/*
 * Models one sliding tile. position is the cell target, and displayPosition is the point drawn,
 * which chases the target by a spring-damper or, in kinematics mode, by a damped fixed velocity.
 * The spring constants are static, shared by all pieces, and recomputed whenever springForce,
 * dampingRatio or maximumTileDimension is set. Correct, Selected and Muted are flag bits in one
 * ePieceState value, which Render uses to choose the tile materials. Term disposes the two vertex
 * buffers.
 */
using System;
using UnityShim;


public class Piece
{
	Vector2 m_displayPos = new Vector2();				
	Vector2 m_pos = new Vector2();						
	Vector2 m_velocity = new Vector2();					 
	bool m_kinematics = false;
	Vector2 m_size = new Vector2();						
	ePieceState m_currentState;
	/// <summary>
	/// Derived by update_physics_constants; it stays 0 until one of the three static setters runs,
	/// and until then IntegrateForces returns zero.
	/// </summary>
	static float ms_springConstant;
	static float ms_dampingConstant;
	static float ms_maximumForce;
	static float ms_dampingRatio = 1.0f;
	static float ms_maximumTileDimension = 1.0f;
	static bool ms_flashState;
	CellReference m_homeReference;
	CellReference m_curReference;
	int m_id = 0;
	Bar m_bar = null;
	bool m_miniWin = false;
	bool m_enabled = true;
	bool m_zboost = false;
	bool m_needStateUpdate = false;

	const float POSITION_SEEK_THRESHOLD = 0.5f;
	public const float PIECE_FAKE_ZOFFSET = 10f;
	public const int MAX_PIECES = 28;
	const float PIECE_ZBOOST_FAKE_ZOFFSET = 280f;
	public const float DAMPING = 0.8f;
	/// <summary>
	/// Kinematic damping stops below this speed, so a slowing piece still reaches its target
	/// instead of creeping toward it.
	/// </summary>
	const float MIN_VELOCITY = 120f;
	const float MIN_VELOCITY_SQR_MAG = MIN_VELOCITY * MIN_VELOCITY;
	const float unsolvedLevel = 0.5f;
	const float unsolvedSoundToLight = 0.3f;

	RectVertexBuffer m_tileVertexBuffer;
	RectVertexBuffer m_textureVertexBuffer;

	public Vector2 velocity
	{
		get { return m_velocity; }
		set { m_velocity = value; }
	}

	public bool kinematics
	{
		get { return m_kinematics; }
		set { m_kinematics = value; }
	}

	public static float springForce
	{
		get { return ms_maximumForce; }
		set { ms_maximumForce = value; update_physics_constants(); }
	}
		
	public static float dampingRatio
	{
		get { return ms_dampingRatio; }
		set { ms_dampingRatio = value; update_physics_constants(); }
	}
	
	public static float maximumTileDimension
	{
		get { return ms_maximumTileDimension; }
		set { ms_maximumTileDimension = value; update_physics_constants(); }
	}
	
	public static bool flashState
	{
		get { return ms_flashState; }
		set { ms_flashState = value; }
	}

	//-------------------

	public Piece( int id, Vector2 piece_size )
	{
		m_id = id;
		size = piece_size;
		m_currentState = ePieceState.NORMAL;

		m_tileVertexBuffer = new RectVertexBuffer();
		m_textureVertexBuffer = new RectVertexBuffer( Rect.zero, new Rect( 0, 0, 1, 1 ) );
	}

	public void Term()
	{
		if ( m_textureVertexBuffer != null )
		{
			m_textureVertexBuffer.Dispose();
			m_textureVertexBuffer = null;
		}
		if ( m_tileVertexBuffer != null )
		{
			m_tileVertexBuffer.Dispose();
			m_tileVertexBuffer = null;
		}
	}

	public bool IsMoving
	{
		get
		{
			float disp_x = Mathf.Abs( m_displayPos.x - m_pos.x );
			float disp_y = Mathf.Abs( m_displayPos.y - m_pos.y );
			// Movement stops counting once both axes are within 0.5; a gap of 0.4 on x is treated
			// as arrived, even though displayPosition is not snapped.
			if ( ( disp_x > POSITION_SEEK_THRESHOLD ) || ( disp_y > POSITION_SEEK_THRESHOLD ) )
				return true;
			else
				return false;
		}
	}

	public Bar Bar
	{
		get { return m_bar; }
		set { m_bar = value; }
	}

	public Vector2 position
	{
		get { return m_pos; }
		set { m_pos = value; }
	}

	public Vector2 displayPosition
	{
		get { return m_displayPos; }
		set { m_displayPos = value; }
	}

	public Vector2 size
	{
		get { return m_size; }
		set { m_size = value; }
	}

	public int id
	{
		get { return m_id; }
	}

	public CellReference HomeReference
	{
		get { return m_homeReference; }
		set { m_homeReference = value; }
	}
	
	public CellReference CurReference
	{
		get { return m_curReference; }
		set { m_curReference = value; }
	}

	public bool Correct
	{
		get { return ( ( m_currentState & ePieceState.INCORRECT) == 0); }
		// Correct is stored inverted, as the INCORRECT bit, so true means that bit is clear.
		set { m_currentState = value ? (m_currentState & (~ePieceState.INCORRECT)) : (m_currentState | ePieceState.INCORRECT); }
	}

	public bool Selected
	{
		get { return ( ( m_currentState & ePieceState.SELECTED) != 0); }
		set { m_currentState = value ? (m_currentState | ePieceState.SELECTED) : (m_currentState & (~ePieceState.SELECTED)); }
	}

	public bool Muted
	{
		get { return ( ( m_currentState & ePieceState.MUTED) != 0); }
		set { m_currentState = value ? (m_currentState | ePieceState.MUTED) : (m_currentState & (~ePieceState.MUTED)); }
	}

	public bool MiniWin
	{
		get { return m_miniWin; }
		set { m_miniWin = value; }
	}

	public bool IsSolved
	{
		// A piece with a negative id always counts as solved.
		get { return ( id < 0 )|| ( HomeReference == CurReference ); }
	}

	public bool enabled
	{
		get { return m_enabled; }
		set { m_enabled = value; }
	}

	public bool zboost
	{
		get { return m_zboost; }
		set { m_zboost = value; }
	}

	public bool NeedStateUpdate
	{
		get { return m_needStateUpdate; }
		set { m_needStateUpdate = value; }
	}

	//-------------------

	public void Update( float deltaTime )
	{
		if ( IsMoving )
		{
			if ( kinematics )
			{
				// Example: target (100,0), display (95,0), velocity (200,0), dt 0.05. The velocity
				// damps to 192, the display moves to 104.6, the error is -4.6 and the dot product
				// is negative, so the piece snaps to 100.
				if ( m_velocity.sqrMagnitude > MIN_VELOCITY_SQR_MAG )
					m_velocity += ( -m_velocity ) * DAMPING * deltaTime;
				m_displayPos += m_velocity * deltaTime;
				Vector2 currentError = m_pos - m_displayPos;
				float error = Vector2.Dot( currentError, m_velocity );
				if ( error <= 0 )
				{
					m_velocity.x = 0;
					m_velocity.y = 0;
					m_displayPos = m_pos;
					kinematics = false;
				}
			}
			else
			{
				// This is semi-implicit Euler: the velocity is updated first, and the new velocity
				// moves the display.
				m_velocity += IntegrateForces( position, displayPosition, m_velocity, deltaTime );
				m_displayPos += m_velocity * deltaTime;
			}
		}
		else
		{
			m_velocity.x = 0;
			m_velocity.y = 0;
			kinematics = false;
		}
	}

	public void SetUVs( Vector2 uvMin, Vector2 uvSize )
	{
		// uvMin is taken as the top edge, so the rectangle extends downward by uvSize.y.
		m_tileVertexBuffer.uvRect = new Rect( uvMin.x, uvMin.y - uvSize.y, uvSize.x, uvSize.y );
	}

	public void Render( Vector2 levelOffset, float zValue )
	{
		if ( !enabled )
			return;

		// offset the pieces with a fake z in the matrix so that they always appear correctly 
		// sorted even when the shader(s)
		// in use (e.g. the tileset) are bizzare.
		float fakeZ = id * -PIECE_FAKE_ZOFFSET;
		// With id 3, fakeZ is -30, and with zboost it is -310, which pushes a boosted piece well
		// past the others.
		if ( zboost )
			fakeZ -= PIECE_ZBOOST_FAKE_ZOFFSET;

		Sce.PlayStation.Core.Vector3 fakeOffset = new Sce.PlayStation.Core.Vector3( 0, 0, fakeZ );
		Sce.PlayStation.Core.Matrix4 fakeMatrix = Sce.PlayStation.Core.Matrix4.Translation( fakeOffset );
		GL.PushMatrix( ref fakeMatrix );

		GL.PushMatrix( ref GL.screenPixelMatrix );
		var drawMatrix = GL.current;

		Rect drawRect = new Rect( m_displayPos.x + levelOffset.x, m_displayPos.y + levelOffset.y, m_size.x, m_size.y );

		ePieceState state = m_currentState;
		// The mini-win flash adds SELECTED only to the drawn state, and the stored state is left
		// as it is.
		if ( m_miniWin && ms_flashState )
			state |= ePieceState.SELECTED;

		m_tileVertexBuffer.rect = drawRect;
		if ( TileSetBase.current is TileSet )
		{
			var set = (TileSet)TileSetBase.current;
			var tileMat = set[state];
			m_tileVertexBuffer.Draw( tileMat, zValue, ref drawMatrix );
		}
		else if ( TileSetBase.current is TileSetNew )
		{
			var set = (TileSetNew)TileSetBase.current;
			m_textureVertexBuffer.rect = drawRect;
			// The three layers are drawn at zValue, zValue - 1 and zValue - 2, and any missing
			// material is skipped. The groove uses the tile buffer, with UVs from SetUVs, while
			// tile and bracket use the full 0 to 1 texture.
			var tileMat = set.GetMaterial( TileSetNew.MaterialType.TILE, state, m_homeReference.y );
			var bracketMat = set.GetMaterial( TileSetNew.MaterialType.BRACKET, state, m_homeReference.y );
			var grooveMat = set.GetMaterial( TileSetNew.MaterialType.GROOVE, state, m_homeReference.y );
			if ( tileMat != null )
				m_textureVertexBuffer.Draw( tileMat, zValue, fakeZ, ref drawMatrix );
			if ( bracketMat != null )
				m_textureVertexBuffer.Draw( bracketMat, zValue - 1, fakeZ, ref drawMatrix );
			if ( grooveMat != null )
				m_tileVertexBuffer.Draw( grooveMat, zValue - 2, fakeZ, ref drawMatrix );
		}
		// Both matrices pushed above are popped here; an early return between the pushes would
		// unbalance the stack.
		GL.PopMatrix();
		GL.PopMatrix();
	}



	public static Vector2 IntegrateForces( Vector2 targetPosition, Vector2 currentPosition, Vector2 currentVelocity, float deltaTime )
	{		
		// This is a unit-mass spring-damper, F = -k * error - c * velocity, and it returns the
		// change in velocity over deltaTime.
		Vector2 currentError = (currentPosition - targetPosition);
		Vector2 springForce = -( currentError * ms_springConstant );
		Vector2 dampingForce = currentVelocity * -ms_dampingConstant;
		Vector2 principleForce = springForce + dampingForce;
		
		// The force is scaled down so its length never exceeds springForce.
		float forceMagnitude = (float)Math.Sqrt( principleForce.sqrMagnitude );
		// Example: a force of (300,400) has length 500, and with a maximum of 250 it becomes
		// (150,200).
		if ( forceMagnitude > ms_maximumForce )
			principleForce *= ( ms_maximumForce / forceMagnitude );
		
		return principleForce * deltaTime;
	}
	
	static void update_physics_constants()
	{
		ms_springConstant = springForce / maximumTileDimension;
		// A dampingRatio of 1 gives critical damping for unit mass. With springForce 1000 and tile
		// size 100, k is 10 and c is about 6.32.
		ms_dampingConstant = dampingRatio * 2 * (float)Math.Sqrt( ms_springConstant * /*mass*/ 1 );
	}
}
