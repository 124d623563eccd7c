namespace MatchUp {
    // Commands of the MatchUp wire protocol; each request gets exactly one reply, in order.
    public enum Command { GET_EXTERNAL_IP, CREATE_MATCH, GET_MATCH_LIST, JOIN_MATCH, LEAVE_MATCH, DESTROY_MATCH, SET_MATCH_DATA }
}
